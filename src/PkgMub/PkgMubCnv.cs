/*
 * Measures each file named in a text list, groups the files in list order into packs that fit
 * within BankLength, and writes one assembler source per pack, plus a C header and a C table that
 * refer to the emitted symbols. The size kept for each file is its length minus the header's
 * pcmsize field, and only that many leading bytes are emitted. ParseListFile must run before
 * ParseMubFiles, because the static mubfiles list it fills is what every later step reads. The
 * static lists mubfiles, mubfile_size and packs_id are indexed in parallel. Every output file name
 * is built from OutFileBase, and existing files are overwritten.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using static System.Math;


namespace PkgMub
{
    class PkgMubCnv
    {
        /*
         * mubファイルヘッダ
         */
        public class MUBHED
        {
            /// <summary>
            /// Only the first 36 bytes of the image are decoded by the constructor: 4 magic bytes,
            /// then eight 32-bit values. The ext_* fields and pad1 keep their defaults.
            /// </summary>
            readonly uint MAGIC_NUM = 4;
            readonly uint MUCOM_FMVOICE_MAX = 32;   // mucom88のパラメータ上限値
            public byte[] magic = new byte[4];      // MUB88

            public uint dataoffset;                 // データへのポインタ
            public uint datasize;                   // データサイズ
            public uint tagdata;                    // タグ情報の開始位置
            public uint tagsize;                    // タグ情報のサイズ
            public uint pcmdata;                    // ADPCMデータの開始位置
            public uint pcmsize;                    // ADPCMデータのサイズ
            public uint jumpcount;
            public uint jumpline;
            public ushort ext_flags;                // $0x0001 -> LOOP_JMP => #PMD_LOOP for using INTEL Format
            public byte ext_system;
            public byte ext_target;
            public ushort ext_channel_num;
            public ushort ext_fmvoice_num;          //  音色定義の数
            public uint ext_player;
            public uint pad1;
            public byte[] ext_fmvoice = new byte[32];   //  音色定義へのポインタ

            /// <summary>
            /// mub must hold at least 36 bytes, or an index throws. Each value is assembled least
            /// significant byte first; for example, the bytes 10 00 00 00 give 16.
            /// </summary>
            public MUBHED(byte[] mub)
            {
                uint hptr = 0;
                magic[0] = mub[hptr++];
                magic[1] = mub[hptr++];
                magic[2] = mub[hptr++];
                magic[3] = mub[hptr++];

                // The shifts produce an int, which is then cast to uint. A top byte of 0x80 or
                // more therefore yields a value at or above 0x80000000, not a negative number.
                dataoffset = (uint)(
                (mub[hptr] | (mub[hptr + 1] << 8) | (mub[hptr + 2] << 16) | (mub[hptr + 3] << 24)));
                hptr += 4;
                datasize = (uint)(
                (mub[hptr] | (mub[hptr + 1] << 8) | (mub[hptr + 2] << 16) | (mub[hptr + 3] << 24)));
                hptr += 4;
                tagdata = (uint)(
                (mub[hptr] | (mub[hptr + 1] << 8) | (mub[hptr + 2] << 16) | (mub[hptr + 3] << 24)));
                hptr += 4;
                tagsize = (uint)(
                (mub[hptr] | (mub[hptr + 1] << 8) | (mub[hptr + 2] << 16) | (mub[hptr + 3] << 24)));
                hptr += 4;
                pcmdata = (uint)(
                (mub[hptr] | (mub[hptr + 1] << 8) | (mub[hptr + 2] << 16) | (mub[hptr + 3] << 24)));
                hptr += 4;
                pcmsize = (uint)(
                (mub[hptr] | (mub[hptr + 1] << 8) | (mub[hptr + 2] << 16) | (mub[hptr + 3] << 24)));
                hptr += 4;
                jumpcount = (uint)(
                (mub[hptr] | (mub[hptr + 1] << 8) | (mub[hptr + 2] << 16) | (mub[hptr + 3] << 24)));
                hptr += 4;
                jumpline = (uint)(
                (mub[hptr] | (mub[hptr + 1] << 8) | (mub[hptr + 2] << 16) | (mub[hptr + 3] << 24)));
                hptr += 4;
            }
        }

        /// <summary>
        /// mubfiles holds the paths in list-file order and mubfile_size the byte count to emit for
        /// each path at the same index. packs_id holds one list of those indices per pack.
        /// </summary>
        public static List<string> mubfiles = new List<string>();
        public static List<long> mubfile_size = new List<long>();
        public static List<long> packs_size = new List<long>();
        public static List<List<int>> packs_id = new List<List<int>>();

        /// <summary>
        /// The summed sizes within one pack may not exceed 0x1000000 (16,777,216) bytes. The value
        /// is also compared with 0x8000 to choose the .align directive.
        /// </summary>
        public static readonly uint BankLength = 0x1000000;
        /// <summary>
        /// Every generated name starts with this prefix, for example _mu88md_mub.c, _mu88md_mub.h
        /// and _mu88md_mub00.s.
        /// </summary>
        public static string OutFileBase = "_mu88md";


        /// <summary>
        /// args is the path of a text file with one input path per line. Either step can end the
        /// process through Environment.Exit.
        /// </summary>
        public static void PkgMubCnvMain(string args)
        {
            ParseListFile(args);
            ParseMubFiles();
        }

        /*
         *  mubファイルをバンク境界に格納するように、ファイル名＆長さの情報を格納する。
         *
         */
        private static void ParseMubFiles()
        {
            int pack_count = 0;
            long remain_length = 0;

            /*
             *  一時ファイルよりリストを作る
             * 
             */
            for (int i = 0; i < mubfiles.Count; i++)
            {
                // A missing file stops the whole run with exit code 0, before any output file is
                // created.
                if (File.Exists(mubfiles[i]))
                {
                    FileInfo fi = new FileInfo(mubfiles[i]);
                    FileStream fs = new FileStream(mubfiles[i], FileMode.Open, FileAccess.Read);
                    byte[] mub = new byte[fs.Length];
                    int readsize = fs.Read(mub, 0, (int)fi.Length);

                    // The header is parsed from the loaded image, and pcmsize is subtracted from
                    // the file length. For example, a 5000-byte file with pcmsize 1000 records
                    // 4000 bytes to emit.
                    MUBHED head = new MUBHED(mub);

                    mubfile_size.Add(fi.Length - head.pcmsize);
                    fs.Dispose();
                }
                else
                {
                    Console.WriteLine("{0}が存在しません", mubfiles[i]);
                    Environment.Exit(0);
                }
            }

            // Files are packed greedily in list order and are never reordered: a file opens a new
            // pack only when adding it would push the running total past BankLength. For example,
            // with a 100-byte limit and sizes 60, 30 and 20, pack 0 gets 60 and 30 (total 90), and
            // 20 starts pack 1.
            pack_count = 0;
            remain_length = 0;
            packs_id.Add(new List<int>());
            for (int i = 0; i < mubfiles.Count; i++)
            {
                if ((remain_length + mubfile_size[i]) > BankLength)
                {
                    packs_id.Add(new List<int>());
                    pack_count++;
                    remain_length = 0;
                }
                packs_id[pack_count].Add(i);
                remain_length += mubfile_size[i];
            }

            // Prints each pack as index:size pairs, so the grouping can be checked on the console.
            for (int i = 0; i < packs_id.Count; i++)
            {
                Console.Write("Pack {0} :", i);
                for (int j = 0; j < packs_id[i].Count; j++)
                {
                    Console.Write(" {0}:{1} ", packs_id[i][j], mubfile_size[packs_id[i][j]]);
                }
                Console.WriteLine("");
            }

            // ファイルを開く
            string c_outfile = OutFileBase + "_mub.c";
            string h_outfile = OutFileBase + "_mub.h";

            // Passing false turns off the byte order mark, so each generated source starts
            // directly with its text.
            UTF8Encoding utf8 = new UTF8Encoding(false); // UTF-8H に指定
            StreamWriter wr1 = new StreamWriter(c_outfile, false, utf8);
            StreamWriter wr2 = new StreamWriter(h_outfile, false, utf8);

            // Each pack gets its own assembler file, numbered with two digits from 00. Packs, and
            // files within a pack, follow list-file order.
            for (int i = 0; i < packs_id.Count; i++)
            {
                StreamWriter mubDat = new StreamWriter((OutFileBase + "_mub" + string.Format("{0:00}", i) + ".s"), false, utf8);

                mubDat.Write("* このファイルはbintosMubで自動生成しています\n");
                mubDat.Write("	.text\n\n");

                // Only a BankLength of 0x8000 gets bank alignment. With the current value, each
                // pack is aligned to 2 bytes, which suits the word-sized dc.w data.
                if (BankLength == 0x8000)
                {
                    mubDat.Write("	.align  32768\n\n");
                }
                else
                {
                    mubDat.Write("	.align  2\n\n");
                }

                for (int j = 0; j < packs_id[i].Count; j++)
                {

                    // mubファイルを開く
                    string infilename = mubfiles[packs_id[i][j]];
                    FileStream fs = new FileStream(infilename, FileMode.Open, FileAccess.Read);
                    // Only the first mubfile_size bytes are read, so the last pcmsize bytes of the
                    // file are left out of the output.
                    int length = (int)mubfile_size[packs_id[i][j]];
                    byte[] byteValue = new byte[length];

                    int readLen = 0;
                    int resLen = length;
                    int idx = 0;
                    // Reads in chunks of at most 1024 bytes until length bytes are loaded. Read
                    // may return fewer bytes than asked for, so idx and resLen advance by the
                    // count it actually returns.
                    while (resLen > 0)
                    {
                        readLen = fs.Read(byteValue, idx, Math.Min(1024, resLen));
                        idx += readLen;
                        resLen -= readLen;
                    }

                    OutMubTo68kAsm(mubDat, byteValue, length, infilename);
                    fs.Dispose();
                }
                mubDat.Close();
            }

            // The header enum follows mubfiles directly, while the tables follow packs_id. The two
            // orders agree because packing keeps list order, which lets an enum ID index the right
            // table entry.
            OutMubHeader(wr2);
            OutMubTable(wr1);

            wr1.Dispose();
            wr2.Dispose();
        }

        /// <summary>
        /// Each path must contain a dot, since the text before its first dot becomes the name,
        /// including any directory part. That name is upper-cased for the enum; for example,
        /// song.mub gives MUB_ID_SONG. MUB_NUM ends the enum, so it equals the file count and sizes
        /// both extern tables.
        /// </summary>
        public static void OutMubHeader(StreamWriter fh)
        {
            fh.Write("//------------------------------------------------\n");
            fh.Write("// このファイルはbintosMubで自動生成しています\n");
            fh.Write("//------------------------------------------------\n");

            fh.Write("#ifndef __MU88MD_MUB_H_\n");
            fh.Write("#define __MU88MD_MUB_H_\n");
            fh.Write("#include <genesis.h>\n\n");
            fh.Write("enum{\n");

            for (int i = 0; i < mubfiles.Count; i++)
            {
                // put Mub File Name
                var file = mubfiles[i];
                var exti = file.IndexOf(".");
                var basename = file.Substring(0, exti);
                basename = basename.ToUpper();
                fh.Write("\tMUB_ID_{0},\n", basename);
            }
            fh.Write("\tMUB_NUM\n");
            fh.Write("};\n");
            fh.Write("\n");
            fh.Write("extern const u8* Mucom88md_mub_tbl[MUB_NUM];\n");
            fh.Write("extern const s8* Mucom88md_mub_name_tbl[MUB_NUM];\n");
            fh.Write("\n");


            fh.Write("#endif /* __MUM88MD_H_ */\n");
            fh.Write("//------------------------------------------------\n");
            fh.Write("//------------------------------------------------\n");

        }

        /// <summary>
        /// Writes one extern per symbol, with its size as at least four hex digits, then the
        /// pointer table and the name table in pack order. Names keep their case here, and {0,-16}
        /// pads each name on the right to 16 characters.
        /// </summary>
        public static void OutMubTable(StreamWriter fc)
        {
            fc.Write("//------------------------------------------------\n");
            fc.Write("// このファイルはbintosMubで自動生成しています\n");
            fc.Write("//------------------------------------------------\n");
            fc.Write("#include <genesis.h>\n");
            fc.Write("#include \"_mu88md_mub.h\"\n\n");

            for (int i = 0; i < mubfiles.Count; i++)
            {
                // put mub File Name
                int length = (int)mubfile_size[i];

                string file = mubfiles[i];
                var exti = file.IndexOf(".");
                var basename = file.Substring(0, exti);

                fc.Write("extern const u8 MUB_{0}[0x{1:x4}];\n", basename, length);
            }
            fc.Write("\n");

            fc.Write("const u8* Mucom88md_mub_tbl[MUB_NUM] = {\n");
            for (int i = 0; i < packs_id.Count; i++)
            {
                for (int j = 0; j < packs_id[i].Count; j++)
                {
                    var file = mubfiles[packs_id[i][j]];
                    var exti = file.IndexOf(".");
                    var basename = file.Substring(0, exti);
                    fc.Write("\tMUB_{0},\n", basename);
                }
            }
            fc.Write("};\n\n");

            fc.Write("const s8* Mucom88md_mub_name_tbl[MUB_NUM] = {\n");
            for (int i = 0; i < packs_id.Count; i++)
            {
                for (int j = 0; j < packs_id[i].Count; j++)
                {
                    var file = mubfiles[packs_id[i][j]];
                    var exti = file.IndexOf(".");
                    var basename = file.Substring(0, exti);
                    fc.Write("\t\"{0,-16}\",\n", basename);
                }
            }
            fc.Write("};\n\n");


            fc.Write("//------------------------------------------------\n");
            fc.Write("//------------------------------------------------\n");
        }
        /// <summary>
        /// Writes buflen bytes under a global MUB_ label as dc.w lines of up to 16 bytes, with two
        /// bytes per word in file order. remain counts the bytes not yet written.
        /// </summary>
        public static void OutMubTo68kAsm(StreamWriter fs, byte[] buf, int buflen, string filestr)
        {
            int ptr = 0;
            int unitbyte = 2;               // Data.wの場合は唯のWordデータにすればよい。
            // unitbyte is fixed at 2, so every line is a dc.w; the b and l branches only apply if
            // unitbyte is changed.
            string bytestr = (unitbyte == 1) ? "b" : ((unitbyte == 2) ? "w" : "l");

            var basename = filestr.Substring(0, filestr.IndexOf("."));
            fs.Write("	.global MUB_{0}\n", basename);
            fs.Write("MUB_{0}:\n", basename);

            int remain = buflen;
            while (ptr != buflen)
            {
                int cutlen = 0;

                // Full lines take 16 bytes. The last, partial line rounds its byte count up to
                // whole words: for example, 5 remaining bytes give (5+1)/2*2 = 6, which is three
                // words ending in one 00 pad byte.
                if ((remain / 16) != 0)
                {
                    cutlen = 16;
                }
                else
                {
                    cutlen = remain % 16;
                    cutlen += unitbyte - 1;
                    cutlen = unitbyte * (cutlen / unitbyte);
                }

                fs.Write("	dc.{0}	", bytestr); // <-word
                for (int j = 0; j < cutlen / unitbyte; j++)
                {
                    if (j != 0) fs.Write(",");
                    fs.Write("0x");
                    for (int z = 0; z < unitbyte; z++)
                    {
                        if (ptr != buflen)
                        {
                            fs.Write("{0:x2}", buf[ptr++]);
                            remain--;
                        }
                        else
                        {
                            fs.Write("{0:x2}", 0);
                        }
                    }
                }
                fs.Write("\n");
            }
            fs.Write("\n");
        }

        /// <summary>
        /// Reads the list as UTF-8, one path per line in file order. Blank lines are kept as
        /// entries, and each path is echoed to the console. A missing list file prints a message
        /// and exits with code 0.
        /// </summary>
        private static void ParseListFile(string file)
        {
            if (File.Exists(file))
            {
                StreamReader fh = new StreamReader(file, Encoding.GetEncoding("utf-8"));
                while (fh.Peek() != -1)
                {
                    mubfiles.Add(fh.ReadLine());
                }
                fh.Close();

                for (int i = 0; i < mubfiles.Count(); i++)
                {
                    Console.WriteLine(mubfiles[i]);
                }
            }
            else
            {
                Console.WriteLine("ファイルが存在しません");
                Environment.Exit(0);
            }
        }
    }
}
