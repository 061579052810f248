/*
 * Converts one texture file named on the command line between a .tex container and a DDS file, and
 * picks the direction from the last three characters of the name. Each direction reads a few fixed
 * header bytes: the size, the level count, and the format code or FourCC. It then builds the other
 * format's header in a MemoryStream and appends the source's pixel bytes unchanged. The result is
 * written next to the input with the extension swapped, and a previous file of that name is kept
 * as .old.
 */
using System;
using System.IO;

namespace MHW_Tex
{
    class Program
    {
        /// <summary>
        /// args[0] must name a readable file of at least three characters, or the indexing or
        /// Substring calls throw.
        /// </summary>
        static void Main(string[] args)
        {
            bool isDDS = false;
                string fName = args[0];
                // The match below ignores case, and any extension other than "dds" leaves
                // isDDS false, so the tex-to-dds path runs.
                string fileExt = fName.Substring(fName.Length - 3, 3).ToLower();
                string[] fileAr = fName.Split('_');
                // Takes the text after the last underscore and drops its last four characters, the
                // extension with its dot: "wood_RMT.dds" gives "RMT", and a name with no
                // underscore gives the whole name minus its extension.
                string fileShort = fileAr[fileAr.Length - 1].Substring(0, fileAr[fileAr.Length - 1].Length - 4);

                // The dot is kept, so appending "tex" or "dds" swaps the extension: "a.dds"
                // becomes "a.tex".
                string newFile = fName.Substring(0, fName.Length - 3);
                byte[] fContent = File.ReadAllBytes(fName);
                byte[] w, h;
                int width = 0, height = 0, MipMapCount;
                byte[] pixelData;
                int TexType = 0;
                string fourCC = "";
                if (fileExt == "dds")
                {
                    isDDS = true;
                    newFile = newFile + "tex";
                    // The DDS FourCC sits at byte 84, inside the pixel format that follows the
                    // 4-byte magic; it drives the format code, the DX10 skip and the mip sizes
                    // below.
                    fourCC = System.Text.Encoding.Default.GetString(fContent, 84, 4);
                }
                else if (fileExt == "tex")
                {
                    newFile = newFile + "dds";
                    // Only the low byte of the format code is read; 22 and 23 map to DXT1, 26 to
                    // BC5U and 31 to DX10 below.
                    TexType = fContent[36];
                }

                // The whole output file is built here and written to disk in one call at the end.
                MemoryStream bStream = new MemoryStream();
                

                //FROM TEX TO DDS
                if (isDDS == false)
                {
                    w = new byte[2];
                    h = new byte[2];
                    w[0] = fContent[24];
                    w[1] = fContent[25];
                    h[0] = fContent[28];
                    h[1] = fContent[29];
                    // Bytes 24-25 end up in width and bytes 28-29 in height; the header below writes height
                    // first, then width.
                    height = BitConverter.ToInt16(h, 0);
                    width = BitConverter.ToInt16(w, 0);
                    // The level count is a single byte at offset 20, which is where the dds-to-tex
                    // path writes it.
                    MipMapCount = fContent[20];
                    //Get the big side 
                    Int16 maxSide;
                    if (height > width){maxSide = (Int16)height;}
                    else { maxSide = (Int16)width; }
                    //Get the pixel data offset
                    Int16 dataOffset;
                    if (MipMapCount > 1)
                    {
                        // The header is 184 bytes, then one 8-byte mip table entry per stored level:
                        // 11 levels give 272.
                        dataOffset = System.Convert.ToInt16(184 + 8 * MipMapCount);
                    }
                    else {dataOffset = 192;}
                    // Everything from dataOffset to the end of the file becomes pixel data, so the
                    // tex mip table is never parsed.
                    pixelData = new byte[fContent.Length - dataOffset];
                    System.Buffer.BlockCopy(fContent, dataOffset, pixelData, 0, pixelData.Length);
                    // The '|' is byte 124; with the three zero bytes after it, it forms the DDS
                    // header-size field that follows the "DDS " magic.
                    bStream.Write(System.Text.Encoding.ASCII.GetBytes("DDS |"), 0, 5);
                    bStream.Write(new byte[3], 0, 3);
                    // The 4-byte flags field is written as two 2-byte halves; the high half is
                    // nonzero only when mip levels exist.
                    bStream.Write(BitConverter.GetBytes(4103), 0, 2);
                    if (MipMapCount > 1) { bStream.Write(BitConverter.GetBytes(65546), 0, 2); } else{ bStream.Write(new byte[2], 0, 2); }
                    bStream.Write(BitConverter.GetBytes(height), 0, 4);
                    bStream.Write(BitConverter.GetBytes(width), 0, 4);
                    // With mips this is height*width/2, the DXT1 size of level 0 (256x256 gives
                    // 32768); without mips a fixed 4096 is written whatever the size.
                    if (MipMapCount > 1) { bStream.Write(BitConverter.GetBytes(height * width / 2), 0, 4); }else{ bStream.Write(BitConverter.GetBytes(4096), 0, 4); }
                    if (MipMapCount > 1) { bStream.Write(BitConverter.GetBytes(1), 0, 4); }else{ bStream.Write(new byte[4], 0, 4); }
                    // The level count stored in the tex header.
                    if (MipMapCount > 1) { bStream.Write(BitConverter.GetBytes(MipMapCount), 0, 4); }else{bStream.Write(BitConverter.GetBytes(1), 0, 4);}
                    // Reserved space up to the pixel format, which opens with its size of 32 and a
                    // flags value of 4 marking the FourCC as present.
                    bStream.Write(new byte[44], 0, 44);
                    bStream.Write(BitConverter.GetBytes(32), 0, 4);
                    bStream.Write(BitConverter.GetBytes(4), 0, 4);
                    if (TexType == 23 | TexType == 22){bStream.Write(System.Text.Encoding.ASCII.GetBytes("DXT1"), 0, 4);}
                    else if (TexType == 26) { bStream.Write(System.Text.Encoding.ASCII.GetBytes("BC5U"), 0, 4); }
                    else if (TexType == 31) { bStream.Write(System.Text.Encoding.ASCII.GetBytes("DX10"), 0, 4); }
                    else { bStream.Write(new byte[4], 0, 4); }
                    // These 20 zero bytes fill the rest of the 32-byte pixel format.
                    bStream.Write(new byte[8], 0, 8);
                    bStream.Write(new byte[12], 0, 12);
                    // The caps value is set only for mipmapped textures; the 16 zero bytes after
                    // it close the 128-byte header.
                    if (MipMapCount > 1) { bStream.Write(BitConverter.GetBytes(4198408), 0, 4); }else{bStream.Write(new byte[4], 0, 4);}
                    bStream.Write(new byte[16], 0, 16);
                    // Format 31 also gets a 20-byte DX10 extension header, which matches the
                    // 148-byte skip in the other direction.
                    if (TexType == 31)
                    {
                        bStream.Write(BitConverter.GetBytes(98), 0, 4);
                        bStream.Write(BitConverter.GetBytes(3), 0, 4);
                        bStream.Write(new byte[4], 0, 4);
                        bStream.Write(BitConverter.GetBytes(1), 0, 4);
                        bStream.Write(new byte[4], 0, 4);
                    }
                    bStream.Write(pixelData, 0, pixelData.Length);
                }

                //FROM DDS TO TEX
                else
                {
                    h = new byte[2];
                    w = new byte[2];
                    // Only the low two bytes of the DDS height (offset 12) and width (offset 16)
                    // fields are read.
                    h[0] = fContent[12];
                    h[1] = fContent[13];
                    w[0] = fContent[16];
                    w[1] = fContent[17];
                    height = BitConverter.ToInt16(h, 0);
                    width = BitConverter.ToInt16(w, 0);
                    //Get the big side
                    Int16 maxSide;
                    // The larger side sets the level count as round(log2(maxSide)) + 1; 2048 gives
                    // 12 levels, so dataOffset is 280.
                    if (width > height) { maxSide = (Int16)width; } else { maxSide = (Int16)height; }
                    //Get the pixel data offset
                    int dataOffset;
                    // The header is 184 bytes, then one 8-byte mip table entry per level.
                    dataOffset = 184 + 8 * System.Convert.ToInt32(System.Math.Log(maxSide, 2.0) + 1.0);
                    // The pixel data follows the 128-byte DDS header, and the 20-byte DX10 header too
                    // for DX10; the rest is copied as pixel data.
                    int ddsHead = 128;
                    if (fourCC == "DX10") { ddsHead = 148; }
                    pixelData = new byte[fContent.Length - ddsHead];
                    System.Buffer.BlockCopy(fContent, ddsHead, pixelData, 0, pixelData.Length);
                    // Fields go at fixed offsets: level count at 20, width at 24, height at 28 and
                    // format code at 36. These are the bytes the tex-to-dds path reads back.
                    bStream.Write(System.Text.Encoding.ASCII.GetBytes("TEX"), 0, 3);
                    bStream.Write(new byte[1], 0, 1);
                    bStream.Write(BitConverter.GetBytes(16), 0, 4);
                    bStream.Write(new byte[8], 0, 8);
                    bStream.Write(BitConverter.GetBytes(2), 0, 4);
                    // Same level formula as dataOffset, so the mip table written later has exactly
                    // this many 8-byte entries.
                    bStream.Write(BitConverter.GetBytes(System.Convert.ToInt32(System.Math.Log(maxSide, 2.0) + 1.0)), 0, 4);
                    bStream.Write(BitConverter.GetBytes(width), 0, 4);
                    bStream.Write(BitConverter.GetBytes(height), 0, 4);
                    bStream.Write(BitConverter.GetBytes(1), 0, 4);
                    if (fourCC == "DXT1")
                    {
                        // Both 22 and 23 convert back to DXT1; the suffix taken from the file name
                        // decides which one is stored.
                        if (fileShort == "RMT"){bStream.Write(BitConverter.GetBytes(22), 0, 4);}
                        else {bStream.Write(BitConverter.GetBytes(23), 0, 4);} 
                    }
                    else if (fourCC == "BC5U") { bStream.Write(BitConverter.GetBytes(26), 0, 4); }
                    else if (fourCC == "DX10") { bStream.Write(BitConverter.GetBytes(31), 0, 4); }
                    bStream.Write(BitConverter.GetBytes(1), 0, 4);
                    bStream.Write(new byte[12], 0, 12);
                    bStream.Write(BitConverter.GetBytes(65535), 0, 2);
                    bStream.Write(BitConverter.GetBytes(65535), 0, 2);
                    bStream.Write(new byte[8], 0, 8);
                    // For formats other than DXT1 and BC5U, these four bytes hold 1 when the height equals the width;
                    // otherwise they are zero.
                    if (fourCC == "DXT1" | fourCC == "BC5U" | height != width) { bStream.Write(new byte[4], 0, 4); } else { bStream.Write(BitConverter.GetBytes(1), 0, 4); }
                    bStream.Write(new byte[8], 0, 8);

                    // These forty 0xFF bytes end at offset 120, where the HL/WL fields begin.
                    for (int i = 0; i < 20; i++){bStream.Write(BitConverter.GetBytes(65535), 0, 2);}
                    //sub-levels offset
                    int HL=0, WL=0, MipMapSize;
                    // For BC5U, HL gets the width and WL the height; the other formats put the
                    // width in both.
                    if (fourCC == "BC5U") { HL = width; WL = height; }
                    else { HL = width;WL = width; }
                    bStream.Write(BitConverter.GetBytes(HL), 0, 4);
                    bStream.Write(BitConverter.GetBytes(WL), 0, 2);
                    bStream.Write(BitConverter.GetBytes(HL), 0, 2);
                    bStream.Write(new byte[8], 0, 8);
                    bStream.Write(BitConverter.GetBytes(WL), 0, 2);
                    bStream.Write(BitConverter.GetBytes(HL), 0, 2);
                    bStream.Write(new byte[4], 0, 4);
                    bStream.Write(new byte[4], 0, 4);
                    bStream.Write(BitConverter.GetBytes(WL), 0, 2);
                    bStream.Write(BitConverter.GetBytes(HL), 0, 2);
                    bStream.Write(new byte[8], 0, 8);
                    // These zeros end the header at byte 184, where the mip offset table starts.
                    bStream.Write(new byte[24], 0, 24);
                    // dataOffset is the offset of the first pixel byte and the base of every mip
                    // offset that follows.
                    bStream.Write(BitConverter.GetBytes(dataOffset), 0, 4);
                    // Each table entry is a 4-byte offset followed by four zero bytes; this first
                    // one points at level 0.
                    bStream.Write(new byte[4], 0, 4);
                    int firstLev = 0, MipLev, blockSize = 8, firstLevSize =0; 
                    // firstLev is the offset of level 1, which is dataOffset plus the size of
                    // level 0. firstLevSize is the size of level 1, a quarter of level 0. Any
                    // other FourCC leaves both at zero.
                    if (fourCC == "DXT1")
                    {
                        firstLev = height * width / 2 + dataOffset;
                        firstLevSize = height * width / 8;
                        blockSize = 8;
                    }
                    else if (fourCC == "BC5U" | fourCC == "DX10")
                    {
                        // BC5U and BC7 use twice the DXT1 size per pixel, so level 0 spans height*width bytes.
                        firstLev = height * width + dataOffset;
                        firstLevSize = height * width / 4;
                        blockSize = 16;
                    }
                     bStream.Write(BitConverter.GetBytes(firstLev), 0, 4);
                    bStream.Write(new byte[4], 0, 4);
                    // The loop writes entries for levels 2 through round(log2(maxSide)) - 1;
                    // 256x256 gives 6 entries.
                    int midLevels = System.Convert.ToInt32(System.Math.Log(maxSide, 2.0)) - 2;
                    MipLev = firstLev + firstLevSize; 
                    // (level 0 + level 1) / 5 equals the size of level 1: for 256x256 DXT1 with
                    // dataOffset 256, MipLev is 41216 and MipMapSize is 8192.
                    MipMapSize= (MipLev-dataOffset)/5; //+20% of total mip size
                    // Trace for that texture: i=0 writes 41216 for level 2. Later passes shrink
                    // the size to 2048, 512, 128, 32 and 8, which gives offsets 43264, 43776,
                    // 43904, 43936 and 43944 for levels 3 to 7.
                    for (int i = 0; i < midLevels; i++)
                    {
                        if(i>0)
                        {
                            // Each further level is a quarter of the previous one, but never less
                            // than one block (blockSize bytes).
                            MipMapSize /= 4; if(MipMapSize<blockSize) { MipMapSize = blockSize; }
                            MipLev += MipMapSize;
                        }
                        bStream.Write(BitConverter.GetBytes(MipLev), 0, 4);
                        bStream.Write(new byte[4], 0, 4);
                    }
                    // The last level is taken to be one block, so its offset is the previous
                    // offset plus blockSize: 43952 in the example, which makes 9 entries for 9
                    // levels.
                    bStream.Write(BitConverter.GetBytes(MipLev+blockSize), 0, 4);
                    bStream.Write(new byte[4], 0, 4);  
                   // The offsets above assume the DDS pixel data holds every level back to back,
                   // from largest to smallest.
                   bStream.Write(pixelData, 0, pixelData.Length);
                }
                // An existing output is renamed to .old after any older .old is deleted, so only
                // one backup survives.
                if (File.Exists(newFile + @".old")) { File.Delete(newFile + @".old"); }
                if (File.Exists(newFile)) { File.Move(newFile, newFile + @".old"); }
                File.WriteAllBytes(newFile, bStream.ToArray());
                bStream.Close();
        }
    }
}
