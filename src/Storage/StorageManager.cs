/*
 * Keeps a local SQL Server Compact database of orders awaiting bonus handling, the operation
 * journal and queued batches, reached through one process-wide instance. Its constructor creates
 * the database file when it is missing and opens one connection, which every later method shares
 * by wrapping it in a short-lived OrderWithInfoDataContext. Close closes and disposes that
 * connection, so no other method should be called after it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using Resto.Front.Api.V5;

namespace Resto.Front.Api.RenvoLor.Storage
{
    /// <summary>
    /// Класс для взаимодействия с бд store and forward
    /// </summary>
    internal sealed class StorageManager
    {
        private const string dbName = "OrdersWithInfo.sdf";
        /// <summary>
        /// The one connection shared by every method; it stays open from construction until Close.
        /// </summary>
        private readonly IDbConnection connection;

        /// <summary>
        /// Created once by the static initializer on first use of the class, so the database is
        /// created and opened at that moment.
        /// </summary>
        private static readonly StorageManager instanse = new StorageManager();

        internal static StorageManager Instance
        {
            get { return instanse; }
        }

        private StorageManager()
        {
            // Создание бд если она отсутствует
            var dbFilePath = Path.Combine(EnsureStoragePath(PluginContext.Integration.GetDataStorageDirectoryPath()), dbName);
            PluginContext.Log.Info(dbFilePath);
            // "Shared Read" lets other processes read the file while it is open; FlushInterval
            // sets how many seconds committed changes may wait before being written to disk.
            var builder = new SqlCeConnectionStringBuilder
            {
                DataSource = dbFilePath,
                PersistSecurityInfo = false,
                FileMode = "Shared Read",
                FlushInterval = 1
            };
            connection = new SqlCeConnection(builder.ToString());
            using (var db = new OrderWithInfoDataContext(connection))
            {
                // CreateDatabase builds the file and every mapped table; an existing file is
                // opened as it is, without checking its schema.
                if (!File.Exists(dbFilePath))
                {
                    db.CreateDatabase();
                }
                // Opened here and left open, so the contexts created later find it open and reuse
                // it instead of opening their own.
                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }
            }
        }

        /// <summary>
        /// In a 32-bit process on a 64-bit Windows, a path containing system32 is redirected to
        /// SysWOW64; this swaps that segment in by hand and creates each missing directory along
        /// the new path.
        /// </summary>
        private static string EnsureStoragePath(string storagePath)
        {
            // ReSharper disable once InvertIf
            if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
            {
                var dirsArray = storagePath.Split(Path.DirectorySeparatorChar).Select(s => s.ToLower() == "system32" ? "SysWOW64" : s).ToArray();

                if (dirsArray.Contains("SysWOW64"))
                {
                    var newPath = string.Empty;
                    var isStart = true;

                    foreach (var dir in dirsArray)
                    {
                        // The first segment is expected to be a drive such as "C:", which becomes
                        // "C:\" here; a first segment shorter than two characters makes Insert
                        // throw.
                        newPath = Path.Combine(newPath, isStart ? dir.Insert(2, Path.DirectorySeparatorChar.ToString()) : dir);
                        if (isStart)
                            isStart = false;
                        if (Directory.Exists(newPath))
                            continue;

                        PluginContext.Log.InfoFormat("Creating '{0}'", newPath);
                        Directory.CreateDirectory(newPath);
                    }

                    // For example "C:\Windows\System32\data" turns into
                    // "C:\Windows\SysWOW64\data"; a path without a system32 segment comes back
                    // unchanged.
                    return String.Join(Path.DirectorySeparatorChar.ToString(), dirsArray);

                }
            }

            return storagePath;
        }

        public void Close()
        {
            if (connection != null)
            {
                if (connection.State == ConnectionState.Open)
                {
                    connection.Close();
                }

                connection.Dispose();
            }
        }

        public BonusItem TryGetBonusItemById(Guid orderId)
        {
            using (var context = new OrderWithInfoDataContext(connection))
            {
                return context.BonusItem.FirstOrDefault(i => i.OrderId == orderId);
            }
        }

        public void SetProcessed(Guid orderId, decimal sum)
        {
            using (var context = new OrderWithInfoDataContext(connection))
            {
                var order = context.BonusItem.FirstOrDefault(i => i.OrderId == orderId);
                // An order that is missing or already processed is left as it is, so the first
                // call fixes the sum and later calls cannot change it.
                if (order == null || order.IsProcessed)
                    return;
                order.IsProcessed = true;
                order.Sum = sum;
                context.SubmitChanges();
            }
        }

        /// <summary>
        /// Returns only the orders that are not yet processed; ToArray runs the query before the
        /// context is disposed.
        /// </summary>
        public BonusItem[] GetAllBonusItems()
        {
            using (var context = new OrderWithInfoDataContext(connection))
            {
                return context.BonusItem.Where(a => !a.IsProcessed).ToArray();
            }
        }

        public void AddBonusItem(Guid orderId, string card, string name, string surname)
        {
            var item =
                new BonusItem()
                {
                    Card = card,
                    OrderId = orderId,
                    IsProcessed = false,
                    Name = name,
                    Surname = surname,
                    Sum = decimal.Zero
                };

            using (var context = new OrderWithInfoDataContext(connection))
            {
                context.BonusItem.InsertOnSubmit(item);
                context.SubmitChanges();
            }
        }

        /// <summary>
        /// Empties the bonus and journal tables in one SubmitChanges; the batch tables are left
        /// untouched.
        /// </summary>
        public void ClearAll()
        {
            using (var context = new OrderWithInfoDataContext(connection))
            {
                context.BonusItem.DeleteAllOnSubmit(context.BonusItem);
                context.ReportItem.DeleteAllOnSubmit(context.ReportItem);
                context.SubmitChanges();
            }
        }

        public void RemoveBonusItem(Guid orderId)
        {
            using (var context = new OrderWithInfoDataContext(connection))
            {
                // First throws InvalidOperationException when no row has this order id.
                var item = context.BonusItem.First(o => o.OrderId == orderId);
                context.BonusItem.DeleteOnSubmit(item);
                context.SubmitChanges();
            }
        }

        public void AddReportItem(string card, int orderNum, bool isCredit, bool isRefund,  decimal sum)
        {
            var item =
                new ReportItem()
                {
                    Card = card,
                    OrderNumber = orderNum,
                    Time = DateTime.Now,
                    IsCredit = isCredit,
                    IsRefund =isRefund,
                    Sum = sum
                };

            using (var context = new OrderWithInfoDataContext(connection))
            {
                context.ReportItem.InsertOnSubmit(item);
                context.SubmitChanges();
            }
        }

        public List<ReportItem> GetAllTransactions()
        {
            using (var context = new OrderWithInfoDataContext(connection))
            {
                return context.ReportItem.ToList();
            }
        }

        public Dictionary<BatchOperation, List<BatchItem>> GetAllBatch()
        {
            using (var context = new OrderWithInfoDataContext(connection))
            {
                // Each operation's item set is loaded while the context is still open; reading it
                // after disposal would fail.
                return context.BatchOperation.ToDictionary(i => i, i => i.BatchItem.ToList());
            }
        }

        public void RemoveBatches(List<BatchOperation> items)
        {
            using (var context = new OrderWithInfoDataContext(connection))
            {
                foreach (var item in items)
                {
                    // Items are deleted along with their parent in one SubmitChanges and matched
                    // by TransactionId, so the list may hold operations loaded by another context.
                    context.BatchItem.DeleteAllOnSubmit(context.BatchItem
                        .Where(i => i.TransactionId == item.TransactionId).ToList());
                    context.BatchOperation.DeleteAllOnSubmit(context.BatchOperation
                        .Where(i => i.TransactionId == item.TransactionId).ToList());
                }
                context.SubmitChanges();
            }
        }
    }
}
