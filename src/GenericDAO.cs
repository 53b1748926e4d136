using System;
using System.Collections.Generic;
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Criterion;

namespace DaldeLia
{
    /// <summary>
    /// Base of the data access objects. Each call runs on its own session of one session factory,
    /// built once from hibernate.cfg.xml beside the program.
    /// </summary>
    public abstract class GenericDAO<T, TId> where T : class
    {
        private static readonly Lazy<ISessionFactory> _sessionFactory = new Lazy<ISessionFactory>(() =>
            new Configuration()
                .Configure(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "hibernate.cfg.xml"))
                .SetInterceptor(new MirrorListInterceptor())
                .BuildSessionFactory());

        public void Save(T item)
        {
            using (ISession session = _sessionFactory.Value.OpenSession())
            using (ITransaction transaction = session.BeginTransaction())
            {
                session.Save(item);
                transaction.Commit();
            }
        }

        public IList<T> GetItemsWithCriteria(DetachedCriteria criteria)
        {
            using (ISession session = _sessionFactory.Value.OpenSession())
            {
                return criteria.GetExecutableCriteria(session).List<T>();
            }
        }
    }
}
