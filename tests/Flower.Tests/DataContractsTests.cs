/*
 * Checks that directory entries survive DataContractSerializer when it is declared for the base
 * type DirectoryEntry. A Message must come back as a Message with its id, UTC date, blob and ACL
 * intact, and a null ACL must be read back as an empty list.
 */
namespace Flower.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Runtime.Serialization;
    using Flower.Services.Data;
    using Xunit;

    public class DataContractsTests
    {
        [Fact]
        public void DirectoryEntryRoundTripsThroughTheDataContractSerializerAsItsBaseType()
        {
            var entry = new Message
            {
                Id = "42",
                Name = "msg",
                CreatedOn = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc),
                Data = new Blob { Format = BlobFormat.GZipXml, Data = new byte[] { 1, 2, 3 } }
            };
            entry.AccessControlList.Add(new AccessControlEntry { Role = "Admin", Permission = Permission.Read | Permission.Write });

            // With the serializer declared for DirectoryEntry, writing a Message works only if
            // Message is a known type of DirectoryEntry.
            var serializer = new DataContractSerializer(typeof(DirectoryEntry));
            var stream = new MemoryStream();
            serializer.WriteObject(stream, entry);
            // The stream is rewound so that ReadObject starts at the XML just written.
            stream.Position = 0;
            var copy = Assert.IsType<Message>(serializer.ReadObject(stream));

            Assert.Equal("42", copy.Id);
            Assert.Equal(entry.CreatedOn, copy.CreatedOn);
            Assert.Equal(BlobFormat.GZipXml, copy.Data.Format);
            Assert.Equal(new byte[] { 1, 2, 3 }, copy.Data.Data);
            var ace = copy.AccessControlList.Single();
            Assert.Equal("Admin", ace.Role);
            Assert.Equal(Permission.Read | Permission.Write, ace.Permission);
        }

        [Fact]
        public void AnEntryWithoutAclArrivesWithAnEmptyList()
        {
            var serializer = new DataContractSerializer(typeof(DirectoryEntry));
            var stream = new MemoryStream();
            // The ACL is null when written, yet the read side must give an empty, non-null list.
            serializer.WriteObject(stream, new Folder { Name = "f", AccessControlList = null });
            stream.Position = 0;
            Assert.Empty(((DirectoryEntry)serializer.ReadObject(stream)).AccessControlList);
        }
    }
}
