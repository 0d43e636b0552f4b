/*
 * Runs the built YMLs2Properties.dll through dotnet as a child process inside a temporary
 * directory, then checks the files it writes and its combined console output. With no arguments
 * the program is expected to merge: .properties files in KoreanFromServer replace values in
 * matching localisation yml files. With yml paths as arguments, each file becomes a .properties
 * file beside it. xUnit builds one instance per test, so each test gets its own directory, and
 * Dispose removes it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace stellarisYml2Properties.Tests
{
    // 빌드된 프로그램을 새 임시 폴더에서 사용자처럼 실행하고, 쓴 파일을 읽는다.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Created in the constructor, so no two tests share files.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory().FullName;

        public void Dispose()
        {
            // The recursive delete also removes everything the program wrote.
            Directory.Delete(dir, true);
        }

        private void Write(string name, string text)
        {
            // Creates nested folders such as localisation or KoreanFromServer before the file is
            // written.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, name)));
            File.WriteAllText(Path.Combine(dir, name), text);
        }

        private string Read(string name)
        {
            return File.ReadAllText(Path.Combine(dir, name));
        }

        private (int, string) Run(params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = dir,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };
            // The dll is looked up beside the test assembly, so the program's build output must be
            // copied there.
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "YMLs2Properties.dll"));
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            using Process process = Process.Start(info);
            // If the program reads the console, it gets end of input instead of blocking the test.
            process.StandardInput.Close();
            // Stderr is read asynchronously while stdout is read to the end, so neither full pipe
            // can stall the child; the result is stdout followed by stderr.
            var error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd() + error.Result;
            process.WaitForExit();
            return (process.ExitCode, output);
        }

        [Fact]
        public void MergeReplacesTranslatedKeysAndKeepsTheRest()
        {
            Write("localisation/one_l_english.yml", "l_english:\n # comment\n A:0 \"Alpha [x]\"\n B:0 \"Beta\"\n C:0 \"Gamma\"\n D:0 \"Delta\"\n");
            // Keys use 코 in place of the colon. Escapes are unescaped and {x} turns back into [x].
            // Repeated B keeps its last value, 베타, and empty D writes empty quotes.
            Write("KoreanFromServer/one_l_english_ko.properties", "A코0=알\\! a\\:b c\\=d e\\ f \\#g h\\\\i {x}\nB코0=비\nB코0=베타\nD코0=\n");

            Assert.Equal(0, Run().Item1);

            byte[] bytes = File.ReadAllBytes(Path.Combine(dir, "localisation/one_l_english.yml"));
            // The merged file starts with a UTF-8 BOM although the source had none.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes[..3]);
            Assert.Equal("\uFEFFl_english:\n # comment\n A:0 \"알! a:b c=d e f #g h\\i [x]\"\n B:0 \"베타\"\n C:0 \"Gamma\"\n D:0 \"\"\n",
                Encoding.UTF8.GetString(bytes));
            Assert.False(File.Exists(Path.Combine(dir, "Error.txt")));
        }

        [Fact]
        public void MergeReportsCountMismatchAndLineWithoutQuote()
        {
            // The original holds two of each of §, $ and £, while the translation 가 holds none, so
            // three mismatch messages are expected; BAD has no quote.
            Write("localisation/one_l_english.yml", "l_english:\n A:0 \"§YA§! $B$ £C£\"\n BAD:0 Nope\n");
            Write("KoreanFromServer/one_l_english_ko.properties", "A코0=가\n");

            (int code, string output) = Run();

            Assert.Equal(0, code);
            string errors = Read("Error.txt");
            foreach (string sign in new[] { "§", "$", "£" })
            {
                string message = "[해당 문자열에 " + sign + "의 수가 원본과 다릅니다] 파일 명: one_l_english | 아이디: A:0";
                Assert.Contains(message, errors);
                Assert.Contains(message, output);
            }
            Assert.Contains("번역이 잘못되어 있습니다", output);
            Assert.Contains(" BAD:0 Nope", output);
            // A mismatched translation still replaces the value, and the quoteless line is kept
            // unchanged.
            Assert.EndsWith(" A:0 \"가\"\n BAD:0 Nope\n", Read("localisation/one_l_english.yml"));
        }

        [Fact]
        public void MergeWithoutKoreanFromServerWritesNothing()
        {
            Write("localisation/one_l_english.yml", "l_english:\n A:0 \"Alpha\"\n");

            (int code, string output) = Run();

            Assert.Equal(0, code);
            Assert.Contains("KoreanFromServer 폴더가 없습니다", output);
            Assert.Equal("l_english:\n A:0 \"Alpha\"\n", Read("localisation/one_l_english.yml"));
            // Only the localisation folder remains, with no Error.txt.
            Assert.Single(Directory.GetFileSystemEntries(dir));
        }

        [Fact]
        public void YmlFilesGivenAsArgumentsBecomeProperties()
        {
            Write("one_l_english.yml", "\uFEFFl_english:\n # comment\n A:0 \"Alpha [x]\" # note [y]\n B:1 \"Beta\"\n");
            Write("two_l_english.yml", "l_english:\n C:0 \"Gamma\"\n");

            Assert.Equal(0, Run("one_l_english.yml", "two_l_english.yml").Item1);

            // The BOM, header, comments and the note after the closing quote are dropped; [x]
            // becomes {x} and B:1 becomes B코1.
            Assert.Equal("A코0=Alpha {x}\nB코1=Beta\n", Read("one_l_english.properties"));
            Assert.Equal("C코0=Gamma\n", Read("two_l_english.properties"));
        }

        [Fact]
        public void YmlLineWithoutQuoteEndsTheRun()
        {
            Write("one_l_english.yml", "l_english:\n NOQ:0 text\n");

            (int code, string output) = Run("one_l_english.yml");

            // Unlike the merge, a quoteless line here gives a nonzero exit code.
            Assert.NotEqual(0, code);
            Assert.Contains(" NOQ:0 text", output);
        }
    }
}
