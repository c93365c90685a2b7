/*
 * Tests the converter end to end by launching its built program in a scratch folder, feeding it
 * list files that name generated .mub and .wav inputs, and checking its exit code, standard output
 * and the `_mu88md*` files it leaves. Each test first builds its inputs with `Write`, `WriteMub`
 * and `WriteWav`, then calls `Run`, then inspects results through `Written` and `Read`. The folder
 * is created per test instance and removed in `Dispose`, so no test sees another's output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace mucom88mdcCnv.Tests
{
    // The program writes into the current folder, keeps its lists in static fields and ends with
    // Environment.Exit, so each test runs it as its own process in a fresh folder.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Created as the instance is built, with a GUID in "N" form as the name, so each test
        /// instance gets its own empty folder.
        /// </summary>
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose()
        {
            // Recursive, so the inputs and everything the program wrote go together.
            Directory.Delete(dir, true);
        }

        (int code, string output) Run(params string[] args)
        {
            // The program is launched through the `dotnet` host, which needs the program's DLL to
            // sit beside the test assembly.
            var psi = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = dir,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            // ArgumentList passes each argument as-is, without building a quoted command line.
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "mucom88mdcCnv.dll"));
            foreach (var arg in args) psi.ArgumentList.Add(arg);
            using var process = Process.Start(psi);
            // Standard output is read to the end before waiting, so a full pipe cannot block the
            // child while the test waits on it.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }

        string[] Written()
        {
            // Ordinal order puts '.' before '0', so "_mu88md_mub.c" sorts ahead of
            // "_mu88md_mub00.s", as the expected arrays assume.
            return Directory.GetFiles(dir, "_mu88md*").Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal).ToArray();
        }

        string Read(string name)
        {
            return File.ReadAllText(Path.Combine(dir, name));
        }

        void Write(string name, string text)
        {
            File.WriteAllText(Path.Combine(dir, name), text);
        }

        // 36-byte header: magic, then pcmsize at offset 24; the other fields stay zero.
        void WriteMub(string name, byte[] body, int pcmsize)
        {
            // The pcmsize bytes go after the body as zeros; the expected output shows they are not
            // converted (a.mub yields 0x29 = 36 + 5 bytes).
            var mub = new byte[36 + body.Length + pcmsize];
            Encoding.ASCII.GetBytes("MUB8").CopyTo(mub, 0);
            // Offset 24 is word 12 of the dump, so pcmsize 4 shows up there as 0x0400.
            BitConverter.GetBytes(pcmsize).CopyTo(mub, 24);
            body.CopyTo(mub, 36);
            File.WriteAllBytes(Path.Combine(dir, name), mub);
        }

        // RIFF/WAVE header with chunk before the data chunk (44 bytes when chunk is empty), then
        // size bytes of value.
        void WriteWav(string name, int size, byte value, string chunk = "")
        {
            var wav = new MemoryStream();
            var w = new BinaryWriter(wav);
            // 36 counts "WAVE", the 24-byte fmt chunk and the 8-byte data header; the chunk is
            // ASCII, so its length equals its byte count.
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + chunk.Length + size);
            w.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); w.Write(16);
            // PCM format, mono, 8000 Hz, 8000 bytes per second, block align 1, 8 bits per sample.
            w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(8000); w.Write((short)1); w.Write((short)8);
            // The extra chunk goes between fmt and data, so the program has to skip it to find the
            // samples.
            w.Write(Encoding.ASCII.GetBytes(chunk + "data")); w.Write(size);
            w.Write(Enumerable.Repeat(value, size).ToArray());
            File.WriteAllBytes(Path.Combine(dir, name), wav.ToArray());
        }

        [Fact]
        public void HelpPrintsUsageAndWritesNothing()
        {
            var (code, output) = Run("-h");

            Assert.Equal(0, code);
            Assert.Equal("Usage:\n\t-h help disp\n\t-m mubfile_list.txt\n\t-w wavfile_list.txt\n", output);
            Assert.Empty(Written());
        }

        [Fact]
        public void MissingWavListIsRefused()
        {
            Write("m.txt", "a.mub\n");
            WriteMub("a.mub", new byte[] { 1 }, 0);

            var (_, output) = Run("-m", "m.txt");

            // Nothing is written, not even the music bank, so the argument check comes before any
            // conversion.
            Assert.Equal("引数が足りません。\n", output);
            Assert.Empty(Written());
        }

        [Fact]
        public void MusicFilesBecomeOneBankWithTables()
        {
            Write("m.txt", "a.mub\nBgm.mub\n");
            WriteMub("a.mub", new byte[] { 1, 2, 3, 4, 5 }, 4);
            WriteMub("Bgm.mub", new byte[] { 0xab, 0xcd }, 0);
            Write("w.txt", "k.wav\n");
            WriteWav("k.wav", 16, 0x11);

            Run("-m", "m.txt", "-w", "w.txt");

            // Bytes are dumped as big-endian words, eight per line; a.mub's 41 bytes give 8, 8 and
            // 5 words, with the odd last byte padded as 0x0500.
            Assert.Equal(
                "* このファイルはbintosMubで自動生成しています\n\t.text\n\n\t.align  2\n\n" +
                "\t.global MUB_a\nMUB_a:\n" +
                "\tdc.w\t0x4d55,0x4238,0x0000,0x0000,0x0000,0x0000,0x0000,0x0000\n" +
                "\tdc.w\t0x0000,0x0000,0x0000,0x0000,0x0400,0x0000,0x0000,0x0000\n" +
                "\tdc.w\t0x0000,0x0000,0x0102,0x0304,0x0500\n\n" +
                "\t.global MUB_Bgm\nMUB_Bgm:\n" +
                "\tdc.w\t0x4d55,0x4238,0x0000,0x0000,0x0000,0x0000,0x0000,0x0000\n" +
                "\tdc.w\t0x0000,0x0000,0x0000,0x0000,0x0000,0x0000,0x0000,0x0000\n" +
                "\tdc.w\t0x0000,0x0000,0xabcd\n\n",
                Read("_mu88md_mub00.s"));
            string c = Read("_mu88md_mub.c");
            Assert.Contains("extern const u8 MUB_a[0x0029];\nextern const u8 MUB_Bgm[0x0026];\n", c);
            Assert.Contains("Mucom88md_mub_tbl[MUB_NUM] = {\n\tMUB_a,\n\tMUB_Bgm,\n};", c);
            // Names are padded with spaces to 16 characters.
            Assert.Contains("Mucom88md_mub_name_tbl[MUB_NUM] = {\n\t\"a               \",\n\t\"Bgm             \",\n};", c);
            Assert.Contains("enum{\n\tMUB_ID_A,\n\tMUB_ID_BGM,\n\tMUB_NUM\n};", Read("_mu88md_mub.h"));
        }

        [Fact]
        public void SamplesOverflowingABankAreSplitIntoTwo()
        {
            Write("m.txt", "a.mub\n");
            WriteMub("a.mub", new byte[] { 1 }, 0);
            Write("w.txt", "kick.wav\nsnare.wav\n");
            // 0x5001 and 0x3005 bytes are padded with 0x80 to 0x5010 and 0x3010, the next
            // multiples of 16; together they make 0x8020, which exceeds 0x8000, so snare starts a
            // second bank.
            WriteWav("kick.wav", 0x5001, 0x11);
            WriteWav("snare.wav", 0x3005, 0x22);

            Run("-m", "m.txt", "-w", "w.txt");

            Assert.Equal(new[] { "_mu88md_mub.c", "_mu88md_mub.h", "_mu88md_mub00.s", "_mu88md_pcm.c", "_mu88md_pcm.h", "_mu88md_pcm00.s", "_mu88md_pcm01.s" }, Written());
            string bank0 = Read("_mu88md_pcm00.s");
            string bank1 = Read("_mu88md_pcm01.s");
            Assert.StartsWith("* このファイルはbintosWavで自動生成しています\n\t.text\n\n\t.align  0x8000\n\n\t.global Pcm_kick\nPcm_kick:\n\tdc.w\t0x1111,", bank0);
            // Kick's last row holds byte 0x5000 (0x11) followed by fifteen 0x80 pad bytes.
            Assert.EndsWith("\tdc.w\t0x1180,0x8080,0x8080,0x8080,0x8080,0x8080,0x8080,0x8080\n\n", bank0);
            // 0x5010 bytes at 16 per line is 0x501 lines.
            Assert.Equal(0x501, bank0.Split('\n').Count(l => l.StartsWith("\tdc.w")));
            Assert.DoesNotContain("snare", bank0);
            Assert.Contains("\t.global Pcm_snare\nPcm_snare:\n", bank1);
            // Snare's last row holds its final 5 bytes of 0x22 and then eleven 0x80 pad bytes.
            Assert.EndsWith("\tdc.w\t0x2222,0x2222,0x2280,0x8080,0x8080,0x8080,0x8080,0x8080\n\n", bank1);
            string c = Read("_mu88md_pcm.c");
            Assert.Contains("extern const u8 Pcm_kick[0x5010];\nextern const u8 Pcm_snare[0x3010];\n", c);
            Assert.Contains("Mucom88md_pcm_size_tbl[PCM_ID_NUM] = {\n\t0x5010,\n\t0x3010,\n};", c);
            Assert.Contains("enum{\n\tPCM_ID_KICK,\n\tPCM_ID_SNARE,\n\tPCM_ID_NUM\n};", Read("_mu88md_pcm.h"));
        }

        [Fact]
        public void SampleAfterAnotherChunkIsTakenFromItsDataChunk()
        {
            Write("m.txt", "a.mub\n");
            WriteMub("a.mub", new byte[] { 1 }, 0);
            Write("w.txt", "k.wav\n");
            // The LIST chunk has size 4 with body "INFO"; output holding exactly one row of 0x1111
            // shows neither its header nor its body was copied as samples.
            WriteWav("k.wav", 16, 0x11, "LIST\x04\0\0\0INFO");

            Run("-m", "m.txt", "-w", "w.txt");

            Assert.EndsWith("Pcm_k:\n\tdc.w\t0x1111,0x1111,0x1111,0x1111,0x1111,0x1111,0x1111,0x1111\n\n", Read("_mu88md_pcm00.s"));
        }

        // The music files are written before the .wav list is read, so a .wav refusal leaves them.
        [Theory]
        [InlineData("nolist.txt", "w.txt", "ファイルが存在しません\n", new string[0])]
        [InlineData("missing.txt", "w.txt", "nothere.mubが存在しません\n", new string[0])]
        [InlineData("m.txt", "big.txt", "big.wavのサイズが0x8000を超えています。\n", new[] { "_mu88md_mub.c", "_mu88md_mub.h", "_mu88md_mub00.s" })]
        public void RefusalPrintsItsMessageAndWritesNoOutputOfThatConverter(string mubList, string wavList, string message, string[] written)
        {
            // Every input is written in each case, so a row only chooses which list files are
            // passed.
            Write("m.txt", "a.mub\n");
            Write("missing.txt", "nothere.mub\n");
            WriteMub("a.mub", new byte[] { 1 }, 0);
            Write("w.txt", "k.wav\n");
            WriteWav("k.wav", 16, 0x11);
            Write("big.txt", "big.wav\n");
            // 0x8030 bytes is already past the 0x8000 limit without any padding.
            WriteWav("big.wav", 0x8030, 0x11);

            var (_, output) = Run("-m", mubList, "-w", wavList);

            // Only the end of standard output is checked, so whatever is printed before the
            // refusal does not matter.
            Assert.EndsWith(message, output);
            Assert.Equal(written, Written());
        }
    }
}
