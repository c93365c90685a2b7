/*
 * Turns a list of WAV files into sample data for the target. Each file's data chunk size is found
 * by scanning for the "data" tag, rounded up to 16 bytes, and checked against a 0x8000-byte limit.
 * Files are grouped in list order into packs of at most 0x8000 bytes. Each pack becomes an
 * assembler source aligned to 0x8000, and a C header and C file provide an ID enum plus pointer,
 * size and name tables. ParseListFile must run before ParseWavFiles, since every step works
 * through the parallel static lists wavfiles, wavfile_size and packs_id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using static System.Math;

namespace PkgWav
{
    class PkgWavCnv
    {
        /// <summary>
        /// GetChankSize fills these fields in file order, but only dataChankSize is returned. When
        /// the RIFF/WAVE/fmt checks fail, the fields after fmtChank keep their defaults.
        /// </summary>
        public struct WaveHeaderObj
        {
            public string riffHeader;
            public Int32 fileSize;
            public string waveHeader;
            public string fmtChank;
            public Int32 fmtChankSize;
            public Int16 formatID;
            public Int16 channel;
            public Int32 sampleRate;
            public Int32 bytePerSec;
            public Int16 blockSize;
            public Int16 bitPerSample;
            public string dataChank;
            public Int32 dataChankSize;
            public Int32 PlayTimeMs;
        }

        /// <summary>
        /// wavfiles holds the paths in list order, wavfile_size the 16-byte-rounded data size for
        /// each path at the same index, and packs_id one list of those indices per pack.
        /// </summary>
        public static List<string> wavfiles = new List<string>();
        public static List<long> wavfile_size = new List<long>();
        public static List<long> packs_size = new List<long>();
        public static List<List<int>> packs_id = new List<List<int>>();
        
        /// <summary>
        /// This is the size of a canonical header with a 16-byte fmt chunk, and it serves as the
        /// data offset when no data tag is found.
        /// </summary>
        public const int WAV_HEADER_LENGTH = 44;

        public static string OutFileBase = "_mu88md";

        public static void PkgWavCnvMain(string args)
        {
            ParseListFile(args);
            ParseWavFiles();
        }

        private static void ParseWavFiles()
        {
            int pack_count = 0;
            long remain_length = 0;

            /*
             *  一時ファイルよりリストを作る
             * 
             */
            for (int i = 0; i < wavfiles.Count; i++)
            {
                if (File.Exists(wavfiles[i]))
                {
                    // length is 0 when the header checks fail or no data tag is found, and
                    // AdjustAlignment returns 0 for it. Such a file still gets a zero-size entry,
                    // a pack slot and an empty label.
                    var length = GetChankSize(wavfiles[i], out _);
                    // Data of 0x8000 bytes, after 16-byte rounding, is the most allowed: it must
                    // fit in one 0x8000 bank.
                    if (AdjustAlignment(length,0x10) > 0x8000)
                    {
                        Console.WriteLine("{0}のサイズが0x8000を超えています。", wavfiles[i]);
                        Environment.Exit(0);
                    }
                    // Stores the rounded size, for example 1000 becomes 1008, so that pack totals
                    // include the 0x80 padding written by OutPcmTo68kAsm.
                    wavfile_size.Add(AdjustAlignment(length, 0x10));
                }
                else
                {
                    Console.WriteLine("{0}が存在しません", wavfiles[i]);
                    Environment.Exit(0);
                }
            }

            pack_count = 0;
            remain_length = 0;
            packs_id.Add(new List<int>());
            for (int i = 0; i < wavfiles.Count; i++)
            {
                // Uses the same greedy, order-keeping packing as for songs. For example, sizes
                // 0x6000 and 0x3000 sum to 0x9000, which exceeds 0x8000, so the second file starts
                // pack 1. Each size was already checked to be at most 0x8000.
                if ((remain_length + wavfile_size[i]) > 0x8000)
                {
                    packs_id.Add(new List<int>());
                    pack_count++;
                    remain_length = 0;
                }
                packs_id[pack_count].Add(i);
                remain_length += wavfile_size[i];
            }

            // ファイルを開く
            string c_outfile = OutFileBase + "_pcm.c";
            string h_outfile = OutFileBase + "_pcm.h";

            UTF8Encoding utf8 = new UTF8Encoding(false); // UTF-8 :( BOM ) なし

            StreamWriter wr1 = new StreamWriter(c_outfile, false, utf8);
            StreamWriter wr2 = new StreamWriter(h_outfile, false, utf8);

            for (int i = 0; i < packs_id.Count; i++)
            {
                StreamWriter pcmDat = new StreamWriter((OutFileBase + "_pcm" + string.Format("{0:00}",i) +".s"), false, utf8);
                pcmDat.Write("* このファイルはbintosWavで自動生成しています\n");
                pcmDat.Write("	.text\n\n");
                // Each pack starts on a 0x8000 boundary and its padded total stays within 0x8000,
                // so a pack's data sits inside one aligned 0x8000 block.
                pcmDat.Write("	.align  0x8000\n\n");

                for (int j = 0; j < packs_id[i].Count; j++)
                {
                    // WavファイルからADPCMデータのみ抽出
                    string infilename = wavfiles[packs_id[i][j]];
                    FileStream fs = new FileStream(infilename, FileMode.Open, FileAccess.Read);
                    // The whole file is loaded, but only the data chunk's bytes are written.
                    int length = (int)fs.Length;
                    byte[] byteValue = new byte[length];

                    int readLen = 0;
                    int resLen = length;
                    int idx = 0;
                    while (resLen > 0)
                    {
                        readLen = fs.Read(byteValue, idx, Math.Min(1024, resLen));
                        idx += readLen;
                        resLen -= readLen;
                    }
                    fs.Dispose();

                    // The size and offset are read again from the file on disk. offset is the
                    // stream position just after the data chunk's size field.
                    var size = GetChankSize(infilename, out int offset);

                    // The data chunk's offset plus its size is where the output stops.
                    OutPcmTo68kAsm(pcmDat, byteValue, offset, size + offset, infilename);
                }
                pcmDat.Close();
            }

            OutPcmHeader(wr2);
            OutPcmTable(wr1);

            wr1.Dispose();
            wr2.Dispose();
        }


        /// <summary>
        /// Only the file-name part is used: it is upper-cased up to its first dot, so
        /// sounds/kick.wav gives PCM_ID_KICK. The enum follows wavfiles order, which matches the
        /// tables' pack order because packing keeps list order.
        /// </summary>
        public static void OutPcmHeader(StreamWriter fh)
        {
            fh.Write("//------------------------------------------------\n");
            fh.Write("// このファイルはbintosWavで自動生成しています\n");
            fh.Write("//------------------------------------------------\n");

            fh.Write("#ifndef __MU88MD_PCM_H_\n");
            fh.Write("#define __MU88MD_PCM_H_\n");
            fh.Write("#include <genesis.h>\n\n");
            fh.Write("enum{\n");

            for (int i = 0; i < wavfiles.Count; i++)
            {
                // put Mub File Name
                string file = Path.GetFileName(wavfiles[i]);
                var exti = file.IndexOf(".");
                var basename = file.Substring(0, exti);
                basename = basename.ToUpper();
                fh.Write("\tPCM_ID_{0},\n", basename);
            }
            fh.Write("\tPCM_ID_NUM\n");
            fh.Write("};\n");
            fh.Write("\n");
            fh.Write("extern const u8* Mucom88md_pcm_tbl[PCM_ID_NUM];\n");
            fh.Write("extern const u32 Mucom88md_pcm_size_tbl[PCM_ID_NUM];\n");
            fh.Write("extern const s8* Mucom88md_pcm_name_tbl[PCM_ID_NUM];\n");
            fh.Write("\n");


            fh.Write("#endif /* __MUM88MD_PCM_H_ */\n");
            fh.Write("//------------------------------------------------\n");
            fh.Write("//------------------------------------------------\n");
        }

        public static void OutZ80PcmTable()
        {
        }

        /// <summary>
        /// The extern sizes come from a fresh GetChankSize call rounded to 16 bytes, while the size
        /// table uses wavfile_size. Both give the same value as long as the file has not changed
        /// between the two reads.
        /// </summary>
        public static void OutPcmTable(StreamWriter fc)
        {
            fc.Write("//------------------------------------------------\n");
            fc.Write("// このファイルはbintosWavで自動生成しています\n");
            fc.Write("//------------------------------------------------\n");
            fc.Write("#include <genesis.h>\n");
            fc.Write("#include \"_mu88md_pcm.h\"\n\n");

            for (int i = 0; i < wavfiles.Count; i++)
            {
                // put Mub File Name
                int length = GetChankSize(wavfiles[i], out _);
                string file = Path.GetFileName(wavfiles[i]);
                var exti = file.IndexOf(".");
                var basename = file.Substring(0, exti);

                fc.Write("extern const u8 Pcm_{0}[0x{1:x4}];\n", basename,AdjustAlignment(length,0x10));
            }
            fc.Write("\n");
            fc.Write("const u8* Mucom88md_pcm_tbl[PCM_ID_NUM] = {\n");
            for (int i = 0; i < packs_id.Count; i++)
            {
                for (int j = 0; j < packs_id[i].Count; j++)
                {
                    string file = Path.GetFileName(wavfiles[packs_id[i][j]]);
                    var exti = file.IndexOf(".");
                    var basename = file.Substring(0, exti);
                    fc.Write("	Pcm_{0},\n", basename);
                }
            }
            fc.Write("};\n\n");

            fc.Write("const u32 Mucom88md_pcm_size_tbl[PCM_ID_NUM] = {\n");
            for (int i = 0; i < packs_id.Count; i++)
            {
                for (int j = 0; j < packs_id[i].Count; j++)
                {
                    // {0:x2} prints at least two hex digits, so a size such as 0x1008 is written
                    // in full.
                    fc.Write("	0x{0:x2},\n", wavfile_size[packs_id[i][j]]);
                }
            }
            fc.Write("};\n\n");

            fc.Write("const s8* Mucom88md_pcm_name_tbl[PCM_ID_NUM] = {\n");
            for (int i = 0; i < packs_id.Count; i++)
            {
                for (int j = 0; j < packs_id[i].Count; j++)
                {
                    string file = Path.GetFileName(wavfiles[packs_id[i][j]]);
                    var exti = file.IndexOf(".");
                    var basename = file.Substring(0, exti);
                    fc.Write("\t\"{0}\",\n", basename); 
                }
            }
            fc.Write("};\n\n");


            fc.Write("//------------------------------------------------\n");
            fc.Write("//------------------------------------------------\n");
        }

        /// <summary>
        /// Emits bytes from bufstart up to bufend as 16-byte dc.w lines. The last line is padded
        /// with 0x80 bytes, so each symbol's data size is a multiple of 16, in line with
        /// AdjustAlignment.
        /// </summary>
        public static void OutPcmTo68kAsm(StreamWriter fs, byte[] buf, int bufstart, int bufend, string filestr)
        {
            string file = Path.GetFileName(filestr);
            var basename = file.Substring(0, file.IndexOf("."));
            fs.Write("	.global Pcm_{0}\n", basename);
            fs.Write("Pcm_{0}:\n",basename);

            // ptr walks the data chunk from bufstart, and bytes before it, such as the header, are
            // never written.
            int ptr = bufstart;
            int unitbyte = 2;               // Data.wの場合は唯のWordデータにすればよい。
            string bytestr = (unitbyte == 1) ? "b" : ((unitbyte == 2) ? "w" : "l");

            // ptr is checked only for equality with bufend. A bufend below bufstart or past the end
            // of buf makes this fail.
            while (ptr != bufend)
            {
                var cutlen = 16;        // もはやaddressを気にしない

                fs.Write("	dc.{0}	", bytestr); // <-word
                for (int j = 0; j < (cutlen / unitbyte); j++)
                {
                    if (j != 0) fs.Write(",");
                    fs.Write("0x");
                    for (int z = 0; z < unitbyte; z++)
                    {
                        // Past bufend, the rest of the line is filled with 0x80. For example, 20
                        // data bytes give two lines, the second holding 4 data bytes followed by
                        // 12 pad bytes.
                        if (ptr != bufend)
                        {
                            fs.Write("{0:x2}", buf[ptr++]);
                        } 
                        else
                        {
                            fs.Write("{0:x2}",0x80);
                        }
                    }
                }
                fs.Write("\n");
            }

            fs.Write("\n");
        }

        /// <summary>
        /// Reads the list as UTF-8, one path per line, and keeps blank lines as entries. A missing
        /// list file prints a message and exits with code 0.
        /// </summary>
        private static void ParseListFile(string file)
        {
            if (File.Exists(file))
            {
                StreamReader fh = new StreamReader(file, Encoding.GetEncoding("utf-8"));
                while (fh.Peek() != -1)
                {
                    wavfiles.Add(fh.ReadLine());
                }
                fh.Close();
            }
            else
            {
                Console.WriteLine("ファイルが存在しません");
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Returns the data chunk size, or 0 if the header is not RIFF/WAVE/fmt, no "data" tag is
        /// found, or any read throws; the catch swallows every exception. dataOffset is where the
        /// data chunk's bytes begin, or 44 if no tag is found.
        /// </summary>
        private static Int32 GetChankSize(string sFilePath, out Int32 dataOffset)
        {
            dataOffset = WAV_HEADER_LENGTH;
            WaveHeaderObj wh = new WaveHeaderObj();                 // ヘッダ情報抽出用オブジェクト
            // The stream is opened outside the try, so a failure to open it reaches the caller
            // instead of turning into a 0 result.
            FileStream fs = new FileStream(
                sFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);

            try
            {
                // バイナリアクセス用ストリーム作成
                BinaryReader bs = new BinaryReader(fs);
                // 先頭44バイト分の文字列を18のバイト列と4ラベルに入れる
                wh.riffHeader = Encoding.GetEncoding(20127).GetString(bs.ReadBytes(4));
                wh.fileSize = BitConverter.ToInt32(bs.ReadBytes(4), 0);
                wh.waveHeader = Encoding.GetEncoding(20127).GetString(bs.ReadBytes(4));
                wh.fmtChank = Encoding.GetEncoding(20127).GetString(bs.ReadBytes(4));

                // The fmt tag is trimmed before comparing because its fourth byte is a space. All
                // three comparisons ignore case.
                if (wh.riffHeader.ToUpper() == "RIFF" && wh.waveHeader.ToUpper() == "WAVE" && wh.fmtChank.ToLower().Trim() == "fmt")
                {
                    wh.fmtChankSize = BitConverter.ToInt32(bs.ReadBytes(4), 0);
                    wh.formatID = BitConverter.ToInt16(bs.ReadBytes(2), 0);
                    wh.channel = BitConverter.ToInt16(bs.ReadBytes(2), 0);
                    wh.sampleRate = BitConverter.ToInt32(bs.ReadBytes(4), 0);
                    wh.bytePerSec = BitConverter.ToInt32(bs.ReadBytes(4), 0);
                    wh.blockSize = BitConverter.ToInt16(bs.ReadBytes(2), 0);
                    wh.bitPerSample = BitConverter.ToInt16(bs.ReadBytes(2), 0);

                    // Scans byte by byte for d, a, t, a, ignoring case. iFFmove counts how many
                    // tag letters have matched so far, and a d at any stage restarts the count at
                    // 1. For example, the bytes d, d, a, t, a match on the final a.
                    bool bContinue = false;
                    Int32 iFFmove = 0;
                    string tChr = "";
                    // If the tag is absent, reads past the end of the stream return empty arrays,
                    // which reset the match. dataChankSize then stays 0.
                    for (int i = 0; i < bs.BaseStream.Length; i++)
                    {
                        tChr = Encoding.GetEncoding(20127).GetString(bs.ReadBytes(1));
                        switch (iFFmove)
                        {
                            case 1:
                                if (tChr.ToLower() == "a") { iFFmove += 1; }
                                else if (tChr.ToLower() == "d") { iFFmove = 1; }
                                else { iFFmove = 0; }
                                break;
                            case 2:
                                if (tChr.ToLower() == "t") { iFFmove += 1; }
                                else if (tChr.ToLower() == "d") { iFFmove = 1; }
                                else { iFFmove = 0; }
                                break;
                            case 3:
                                if (tChr.ToLower() == "a") { bContinue = true; }
                                else if (tChr.ToLower() == "d") { iFFmove = 1; }
                                else { iFFmove = 0; }
                                break;
                            default:
                                if (tChr.ToLower() == "d") { iFFmove = 1; }
                                else { iFFmove = 0; }
                                break;
                        }
                        if (bContinue ==true)
                        {
                            wh.dataChank = "data";
                            // BitConverter reads the four bytes after the tag in host byte order.
                            // The position after them is where the sample bytes begin, 44 in a
                            // canonical header.
                            wh.dataChankSize = BitConverter.ToInt32(bs.ReadBytes(4), 0);
                            dataOffset = (Int32)bs.BaseStream.Position;
                            int BitsPerSec = wh.sampleRate * wh.channel * wh.blockSize;

                            //データチャンクサイズ * 1000 / 1秒間のビット数 ＝ 再生時間
                            wh.PlayTimeMs = (int)(wh.dataChankSize / (double)BitsPerSec * 1000.0);
                            break;
                        }
                    }
                }
            }
            catch
            {
            }
            fs.Close();     // ストリーム開放
            return (wh.dataChankSize);      // データチャンクサイズを返す
        }

        /// <summary>
        /// alignment must be a power of two for the mask to work. For example, size 1000 with
        /// alignment 16 gives (1000+15) &amp; ~15 = 1008. A size of zero or less returns 0.
        /// </summary>
        private static int AdjustAlignment(int size, int alignment)
        {
            if (size > 0)
            {
                return (size + (alignment - 1)) & ~(alignment - 1);

            }
            return 0;
        }
    }
}
