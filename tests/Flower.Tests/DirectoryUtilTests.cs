/*
 * Checks two directory utilities. A value written with ToBlob in each blob format reads back
 * through To unchanged. DemandLock, taken inside a TransactionScope, makes a second transaction on
 * the same resource wait until the first completes, and it frees the resource even when the
 * beforeRelease callback throws.
 */
using System;
using System.Collections.Concurrent;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Transactions;
using Flower.Directory.Util;
using Flower.Services.Data;
using Xunit;

namespace Flower.Tests
{
    public class DirectoryUtilTests
    {
        /// <summary>
        /// Each case names a format and the bytes its data must begin with, compared as ISO-8859-1
        /// text, which maps every byte to the character of the same code; for BinXml the case
        /// passes null, so the test only checks that the data does not begin with the text-XML
        /// '&lt;'.
        /// </summary>
        [Theory]
        [InlineData(BlobFormat.TextXml, "<")]
        [InlineData(BlobFormat.BinXml, null)]
        [InlineData(BlobFormat.GZipXml, "\u001f\u008b")]
        public void BlobRoundTripsInEachFormat(BlobFormat format, string leadingBytes)
        {
            // The value is itself a Blob whose data holds 255, so the round trip must keep byte
            // values outside ASCII and an inner Format that differs from the outer one.
            var value = new Blob { Format = BlobFormat.Json, Data = new byte[] { 1, 2, 255 } };

            var blob = value.ToBlob(format);
            var back = blob.To<Blob>();

            Assert.Equal(format, blob.Format);
            if (leadingBytes != null)
                Assert.StartsWith(leadingBytes, Encoding.GetEncoding("ISO-8859-1").GetString(blob.Data));
            else
                Assert.NotEqual((byte)'<', blob.Data[0]);
            Assert.Equal(BlobFormat.Json, back.Format);
            Assert.Equal(value.Data, back.Data);
        }

        /// <summary>
        /// A transaction demanding a resource held by another waits until that one completes.
        /// </summary>
        [Fact]
        public void DemandLockOrdersTwoTransactionsOnOneResource()
        {
            var resource = "resource-" + Guid.NewGuid();
            var events = new ConcurrentQueue<string>();
            // The second task starts only once the first holds the lock; without this wait it
            // could acquire first and the expected order would not hold.
            var firstAcquired = new ManualResetEventSlim();

            var first = Task.Factory.StartNew(() =>
            {
                using (var scope = new TransactionScope())
                {
                    DemandLock.Acquire(resource);
                    events.Enqueue("first acquired");
                    firstAcquired.Set();
                    // The sleep keeps the first transaction open, so the second task reaches
                    // Acquire and blocks while the resource is held.
                    Thread.Sleep(300);
                    events.Enqueue("first completing");
                    scope.Complete();
                }
            }, TaskCreationOptions.LongRunning);
            Assert.True(firstAcquired.Wait(TimeSpan.FromSeconds(10)));

            var second = Task.Factory.StartNew(() =>
            {
                using (var scope = new TransactionScope())
                {
                    DemandLock.Acquire(resource);
                    events.Enqueue("second acquired");
                    scope.Complete();
                }
            }, TaskCreationOptions.LongRunning);

            Assert.True(Task.WaitAll(new[] { first, second }, TimeSpan.FromSeconds(30)));
            // 'second acquired' coming after 'first completing' shows the lock passed on only when
            // the first scope completed and was disposed.
            Assert.Equal(new[] { "first acquired", "first completing", "second acquired" }, events);
        }

        /// <summary>
        /// A beforeRelease that throws goes to onError, and the resource is still released.
        /// </summary>
        [Fact]
        public void DemandLockReleasesTheResourceWhenBeforeReleaseThrows()
        {
            var resource = "resource-" + Guid.NewGuid();
            var errors = new ConcurrentQueue<Exception>();
            using (var scope = new TransactionScope())
            {
                DemandLock.Acquire(resource, txn => { throw new InvalidOperationException("Before release failed."); }, null, errors.Enqueue);
                scope.Complete();
            }

            // If the throwing beforeRelease had left the resource held, this Acquire would block
            // and the Wait below would time out.
            var next = Task.Factory.StartNew(() =>
            {
                using (var scope = new TransactionScope())
                {
                    DemandLock.Acquire(resource);
                    scope.Complete();
                }
            }, TaskCreationOptions.LongRunning);

            Assert.True(next.Wait(TimeSpan.FromSeconds(10)));
            Assert.Equal("Before release failed.", Assert.Single(errors).Message);
        }
    }
}
