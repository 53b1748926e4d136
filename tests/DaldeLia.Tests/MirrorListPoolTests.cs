/*
 * Checks that MirrorListPool hands out one shared MirrorList for equal item arrays, that
 * MirrorListDAO finds that same instance by its key, and that an empty array throws
 * ArgumentNullException.
 */
using System;
using Xunit;

namespace DaldeLia.Tests
{
    public class MirrorListPoolTests
    {
        [Fact]
        public void GetMirrorListStoresAndSharesOneInstance()
        {
            var items = new[] { "http://one.test/" + Guid.NewGuid(), "http://two.test/" };

            var list = MirrorListPool.GetMirrorList(items);

            Assert.Equal(items, list.AsArray);
            Assert.Same(list, MirrorListPool.GetMirrorList((string[])items.Clone()));
            Assert.Same(list, MirrorListDAO.Instance.FindByKey(list.Key));
        }

        [Fact]
        public void GetMirrorListOfAnEmptyArrayThrows()
        {
            Assert.Throws<ArgumentNullException>(() => MirrorListPool.GetMirrorList(new string[0]));
        }
    }
}
