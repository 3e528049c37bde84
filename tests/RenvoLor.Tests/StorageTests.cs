/*
 * Runs one bonus item through the storage singleton's queue: add, look up, mark processed, then
 * remove, checking that processed items drop out of the full list.
 */
using System;
using System.IO;
using Resto.Front.Api.RenvoLor.Storage;
using Xunit;

namespace RenvoLor.Tests
{
    public class StorageTests
    {
        [Fact]
        public void StorageKeepsTheQueueOfBonusItemsInItsFile()
        {
            // Getting Instance must already have created this file under the host's data storage
            // path.
            var file = Path.Combine(Front.Host.DataStoragePath, "OrdersWithInfo.sdf");
            var storage = StorageManager.Instance;
            Assert.True(File.Exists(file));

            var orderId = Guid.NewGuid();
            // The second and third arguments come back as Card and Name.
            storage.AddBonusItem(orderId, "request", "answer", string.Empty);
            var item = storage.TryGetBonusItemById(orderId);
            Assert.Equal("request", item.Card);
            Assert.Equal("answer", item.Name);
            Assert.False(item.IsProcessed);
            Assert.Contains(storage.GetAllBonusItems(), i => i.OrderId == orderId);

            storage.SetProcessed(orderId, 12.5m);
            // The repeat call does not overwrite the sum, so 12.5 is kept, not 99.
            storage.SetProcessed(orderId, 99m);
            item = storage.TryGetBonusItemById(orderId);
            Assert.True(item.IsProcessed);
            Assert.Equal(12.5m, item.Sum);
            // Processed items stay findable by id but leave GetAllBonusItems.
            Assert.DoesNotContain(storage.GetAllBonusItems(), i => i.OrderId == orderId);

            storage.RemoveBonusItem(orderId);
            Assert.Null(storage.TryGetBonusItemById(orderId));
        }
    }
}
