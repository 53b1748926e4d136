using NHibernate;

namespace DaldeLia
{
    /// <summary>
    /// Loads each stored MirrorList into the single instance that MirrorListPool keeps for its id.
    /// </summary>
    internal class MirrorListInterceptor : EmptyInterceptor
    {
        public override object Instantiate(string clazz, object id)
        {
            if (clazz == typeof(MirrorList).FullName)
            {
                return MirrorListPool.GetOrCreateArtifact((long)id);
            }
            return base.Instantiate(clazz, id);
        }
    }
}
