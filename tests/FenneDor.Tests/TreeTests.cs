using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Selrinor;
using Xunit;

namespace FenneDor.Tests {
    public class TreeTests {
        private static BlobLoc Loc(string theId, ulong theOffset) {
            return new BlobLoc(theId, true, false, "/plan/blobpacks/ab/cdef.pack", theOffset, 100, true, CompressionType.kCompressionTypeLZ4);
        }

        private static Node FileNode(List<BlobLoc> theDataBlobLocs, ulong theSize, bool theDeleted) {
            return new Node(theDataBlobLocs, ComputerOSType.kComputerOSTypeWindows, null, new List<BlobLoc>(), theSize, 1,
                1700000000, 123456700, 1700000000, 123456700, 1600000000, 0, null, null, false, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, false)
                .CopyWithDeleted(theDeleted);
        }

        [Fact]
        public void TreeStoredByBackupReadsBackAsRestoreReadsIt() {
            Dictionary<string, Node> children = new Dictionary<string, Node>();
            children["b.txt"] = FileNode(new List<BlobLoc> { Loc("chunk1", 0), Loc("chunk2", 100) }, 5000, false);
            children["gone.txt"] = FileNode(new List<BlobLoc> { Loc("old", 200) }, 7, true);
            children["a dir"] = new Node(Loc("subtree", 300), ComputerOSType.kComputerOSTypeWindows, null, new List<BlobLoc>(), 42, 3,
                1700000001, 5, 0, 0, 1600000001, 0, "user", "group", false, 0, 0, 0, 0, 0, 0, 0, 0, 0);
            Tree tree = new Tree(children);
            FError error = null;

            // Backup side, as BackupSetWriter.PutTree stores a tree: serialise, then LZ4-compress.
            BufferSet written = new BufferSet();
            Assert.True(tree.WriteToStream(written.PlainTextBuffer, ref error));
            Assert.True(Streams.LZ4Deflate(written.PlainTextBuffer, written.CompressedBuffer, ref error));

            // Restore side, as BlobLocReader.TreeWithBlobLoc reads it: uncompress, rewind, Tree.New.
            BufferSet read = new BufferSet();
            written.CompressedBuffer.Position = 0;
            written.CompressedBuffer.CopyTo(read.EncryptedCompressedBuffer);
            Assert.True(new BlobReader(null).DecryptAndUncompress(read, "tree", true, ref error));
            read.PlainTextBuffer.Position = 0;
            Tree readTree = Tree.New(read.PlainTextBuffer, ref error);

            Assert.NotNull(readTree);
            Assert.Equal(new List<string> { "a dir", "b.txt", "gone.txt" }, readTree.ChildNodeNames);
            foreach (string name in children.Keys) {
                Assert.Equal(children[name], readTree.ChildNodeWithName(name));
            }
            Assert.Equal(tree, readTree);
            Assert.True(readTree.ChildNodeWithName("gone.txt").Deleted);
            // The deleted node is kept but not counted in the directory's totals.
            Assert.Equal(5042UL, readTree.ItemSize);
            Assert.Equal(4UL, readTree.ContainedFilesCount);

            // A backup record keeps its root node as JSON.
            Node root = new Node(Loc("root", 400), ComputerOSType.kComputerOSTypeWindows, null, new List<BlobLoc>(), tree.ItemSize, tree.ContainedFilesCount,
                1, 2, 3, 4, 5, 6, null, null, false, 0, 0, 0, 0, 0, 0, 0, 0, 0);
            Node rootRead = new Node(JObject.Parse(JsonConvert.SerializeObject(root.ToJSON())));
            Assert.Equal(root, rootRead);
            Assert.True(rootRead.IsTree);

            // A cut-off tree blob is an error, not a shorter tree.
            MemoryStream cut = new MemoryStream(read.PlainTextBuffer.ToArray(), 0, (int)read.PlainTextBuffer.Length - 3);
            error = null;
            Assert.Null(Tree.New(cut, ref error));
            Assert.NotNull(error);
        }
    }
}
