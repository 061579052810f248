/*
 * These tests run the converter's entry point on .dds files generated in a temporary folder, then
 * inspect the .tex or .dds it writes beside them. MakeDds writes an input file and predicts the
 * .tex mip offsets. Run invokes Main, and Read loads a result. RoundTrip chains a .dds-to-.tex run
 * with a .tex-to-.dds run. The tests compare header fields, the mip table and pixel bytes against
 * those predictions.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using Xunit;

namespace MHW_Tex.Tests
{
    /// <summary>
    /// Runs the program as a user does, through Main with one file path, on .dds files made here.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own empty folder.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("mhwtex").FullName;

        public void Dispose() { Directory.Delete(dir, true); }

        /// <summary>
        /// Main takes a string array, so that array is wrapped as the single element of the
        /// reflection argument list.
        /// </summary>
        void Run(string name) { Assembly.Load("MHW_Tex").EntryPoint.Invoke(null, new object[] { new[] { Path.Combine(dir, name) } }); }

        byte[] Read(string name) { return File.ReadAllBytes(Path.Combine(dir, name)); }

        /// <summary>
        /// Writes a .dds (128-byte header, the DX10 header for "DX10", then every level down to 1x1
        /// of random blocks) and returns where each level starts behind a 256-byte tex header.
        /// </summary>
        int[] MakeDds(string name, string fourCC, int width, int height)
        {
            // Each level is a grid of 4x4 blocks, with 8 bytes per DXT1 block and 16 bytes
            // otherwise. Offsets start at 256 because pixel data follows a 256-byte tex header.
            int block = fourCC == "DXT1" ? 8 : 16, start = 256;
            // Gives one entry per halving down to 1, for example 9 for 256 and 10 for 768, since
            // log2(768) truncates to 9.
            int[] starts = new int[(int)Math.Log2(Math.Max(width, height)) + 1];
            for (int i = 0; i < starts.Length; i++)
            {
                starts[i] = start;
                // A level narrower than 4 pixels still takes one block. For 256x256 DXT1, level 0
                // adds 64*64*8 = 32768 bytes, so level 1 starts at 33024.
                start += Math.Max(1, (width >> i) / 4) * Math.Max(1, (height >> i) / 4) * block;
            }
            MemoryStream bStream = new MemoryStream();
            byte[] head = new byte[128];
            Encoding.ASCII.GetBytes("DDS |").CopyTo(head, 0);
            BitConverter.GetBytes(height).CopyTo(head, 12);
            BitConverter.GetBytes(width).CopyTo(head, 16);
            Encoding.ASCII.GetBytes(fourCC).CopyTo(head, 84);
            bStream.Write(head, 0, 128);
            if (fourCC == "DX10") { foreach (int v in new[] { 98, 3, 0, 1, 0 }) { bStream.Write(BitConverter.GetBytes(v), 0, 4); } }
            byte[] pixels = new byte[start - 256];
            // Seeding by size makes the pixel bytes repeatable for each test case.
            new Random(width + height).NextBytes(pixels);
            bStream.Write(pixels, 0, pixels.Length);
            File.WriteAllBytes(Path.Combine(dir, name), bStream.ToArray());
            return starts;
        }

        static int[] MipTable(byte[] tex)
        {
            // Byte 20 of the tex holds the level count, and each level's offset is read as the
            // first 4 bytes of an 8-byte entry starting at 184.
            int[] table = new int[tex[20]];
            for (int i = 0; i < table.Length; i++) { table[i] = BitConverter.ToInt32(tex, 184 + 8 * i); }
            return table;
        }

        /// <summary>
        /// Converts stem.dds to stem.tex and back, checks the new .dds against the original (now
        /// stem.dds.old) and returns the .tex.
        /// </summary>
        byte[] RoundTrip(string stem)
        {
            Run(stem + ".dds");
            Run(stem + ".tex");
            // Writing stem.dds back moves the original aside as stem.dds.old.
            byte[] dds = Read(stem + ".dds.old"), back = Read(stem + ".dds");
            Assert.Equal(dds[12..20], back[12..20]);
            Assert.Equal(dds[84..88], back[84..88]);
            // For DX10 input, bytes from 128 on include the 20-byte DX10 header, so it must
            // survive the round trip too.
            Assert.Equal(dds[128..], back[128..]);
            return Read(stem + ".tex");
        }

        [Theory]
        [InlineData("plain.dds", "DXT1", 23)]
        [InlineData("metal_RMT.dds", "DXT1", 22)]
        [InlineData("normal.dds", "BC5U", 26)]
        public void DdsBecomesTex(string name, string fourCC, int type)
        {
            int[] starts = MakeDds(name, fourCC, 256, 256);
            Run(name);
            // Drops the "dds" extension to form the output name.
            byte[] tex = Read(name[..^3] + "tex");
            Assert.Equal("TEX\0", Encoding.ASCII.GetString(tex, 0, 4));
            Assert.Equal(new[] { 9, 256, 256, type }, new[] { tex[20], BitConverter.ToInt32(tex, 24), BitConverter.ToInt32(tex, 28), BitConverter.ToInt32(tex, 36) });
            Assert.Equal(starts, MipTable(tex));
            Assert.Equal(Read(name)[128..], tex[256..]);
        }

        [Theory]
        [InlineData(256)]
        [InlineData(768)]
        public void TexBecomesTheSameDds(int side)
        {
            MakeDds("plain.dds", "DXT1", side, side);
            byte[] tex = RoundTrip("plain");
            // The first mip offset must equal the tex length minus the pixel bytes, so pixels fill
            // the file's tail.
            Assert.Equal(tex.Length - (Read("plain.dds").Length - 128), BitConverter.ToInt32(tex, 184));
        }

        [Theory]
        [InlineData(256, 256)]
        [InlineData(256, 128)]
        public void Dx10RoundTripKeepsHeaderAndPixels(int width, int height)
        {
            int[] starts = MakeDds("bc7.dds", "DX10", width, height);
            byte[] tex = RoundTrip("bc7");
            // Offset 68 is expected to be 1 only for square textures.
            Assert.Equal(new[] { 31, width, height, width == height ? 1 : 0 }, new[] { BitConverter.ToInt32(tex, 36), BitConverter.ToInt32(tex, 24), BitConverter.ToInt32(tex, 28), BitConverter.ToInt32(tex, 68) });
            Assert.Equal(starts, MipTable(tex));
            // The regenerated .dds stores the level count at offset 28.
            Assert.Equal(starts.Length, BitConverter.ToInt32(Read("bc7.dds"), 28));
        }

        [Fact]
        public void ExistingOutputIsKeptAsOldAndOlderOldReplaced()
        {
            MakeDds("plain.dds", "DXT1", 256, 256);
            File.WriteAllText(Path.Combine(dir, "plain.tex"), "previous");
            File.WriteAllText(Path.Combine(dir, "plain.tex.old"), "older");
            // The existing plain.tex becomes plain.tex.old, replacing the earlier .old file.
            Run("plain.dds");
            Assert.Equal("previous", File.ReadAllText(Path.Combine(dir, "plain.tex.old")));
            Assert.Equal("TEX\0", Encoding.ASCII.GetString(Read("plain.tex"), 0, 4));
        }
    }
}
