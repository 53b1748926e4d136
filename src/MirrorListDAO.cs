/*
 * Looks up a stored MirrorList by its content key through one shared instance; MirrorListPool
 * calls FindByKey before it saves a new list.
 */
using System.Linq;

namespace DaldeLia
{
    public class MirrorListDAO : GenericDAO<MirrorList, long>
    {
        public static readonly MirrorListDAO Instance = new MirrorListDAO();

        private MirrorListDAO()
        {
        }


        public MirrorList FindByKey(long key)
        {
            var criteria = NHibernate.Criterion.DetachedCriteria.For<MirrorList>()
                .Add(NHibernate.Criterion.Restrictions.Eq("Key", key));
            var items = GetItemsWithCriteria(criteria);
            // Returns null when no row matches; with several matches, the first result of the
            // query is used.
            if (items.Count == 0)
            {
                return null;
            }
            return items.FirstOrDefault();
        }
    }
}
