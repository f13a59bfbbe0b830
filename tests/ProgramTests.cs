/*
 * Runs the built Store and Cards programs through dotnet as child processes in a fresh temporary
 * folder, then checks their exit codes and the files they leave there. Store reads its items from
 * mrppolozky.txt in that folder and posts them to mrp/pohyby.txt. Cards sums that ledger per PLU
 * into the export named by its argument and writes a return code to VratHod.txt. Card tests rely
 * on entries posted by earlier Store runs in the same folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Starts each built program the way the cash-register front end does: from its own output
    /// folder, with its UserSettings.xml and OMO.dll beside it, in a fresh working folder.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder, and
        /// Dispose deletes it recursively.
        /// </summary>
        private readonly string work = Directory.CreateTempSubdirectory("till").FullName;

        public void Dispose() => Directory.Delete(work, true);

        private int Run(string program, params string[] args)
        {
            // Swaps tests/bin for the program's bin, so .../tests/bin/Debug/... becomes
            // .../Store/bin/Debug/...; both projects must sit side by side and share the same
            // configuration folders.
            string output = AppContext.BaseDirectory.Replace(Path.Combine("tests", "bin"), Path.Combine(program, "bin"));
            // The checked files turn up in this working folder, not beside the program's dll.
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = work };
            start.ArgumentList.Add(Path.Combine(output, program + ".dll"));
            foreach (string arg in args) start.ArgumentList.Add(arg);
            using Process process = Process.Start(start);
            process.WaitForExit();
            return process.ExitCode;
        }

        private int Store(string items, params string[] args)
        {
            // Each line is "PLU;quantity" with a decimal comma, and each call overwrites the
            // previous items.
            File.WriteAllText(Path.Combine(work, "mrppolozky.txt"), items);
            return Run("Store", args);
        }

        private int Cards(string agenda) => Run("Cards", agenda);

        private string Read(string name) => File.ReadAllText(Path.Combine(work, name));

        [Fact]
        public void StorePostsTheScannedItemsAsIssues()
        {
            Directory.CreateDirectory(Path.Combine(work, "mrp"));

            // Success returns 3, and each posted line gains "1;5;" with its quantity negated, so 2
            // becomes -2.
            Assert.Equal(3, Store("1001;2\n1002;1,5\n", "1", "1", "5"));

            // A run that posts leaves three zero bytes in log.txt, while the failing runs below
            // leave it empty.
            Assert.Equal(new byte[] { 0, 0, 0 }, File.ReadAllBytes(Path.Combine(work, "log.txt")));
            Assert.Equal("1;5;1001;-2\n1;5;1002;-1,5\n", Read(Path.Combine("mrp", "pohyby.txt")));
        }

        [Theory]
        [InlineData("1001;2\nabc;1\n", true, new[] { "1", "1", "5" }, 20)]
        [InlineData("1001;2\n", false, new[] { "1", "1", "5" }, 50)]
        [InlineData("1001;2\n", true, new[] { "x", "1", "5" }, 0)]
        [InlineData("1001;2\n", true, new[] { "1", "1", "x" }, 1)]
        public void StoreReturnsTheErrorCodeAndLeavesTheLogEmpty(string items, bool ledger, string[] args, int code)
        {
            if (ledger) Directory.CreateDirectory(Path.Combine(work, "mrp"));

            Assert.Equal(code, Store(items, args));

            Assert.Equal("", Read("log.txt"));
            Assert.False(File.Exists(Path.Combine(work, "mrp", "pohyby.txt")));
            // The firm is not left locked: the next posting goes through.
            if (ledger) Assert.Equal(3, Store("1001;2\n", "1", "1", "5"));
        }

        [Fact]
        public void StorePostsNothingWhenTheFirmIsLockedElsewhere()
        {
            Directory.CreateDirectory(Path.Combine(work, "mrp"));
            // An existing zamok file stands for a lock held elsewhere, so Store returns 40 and
            // leaves the file in place.
            File.WriteAllText(Path.Combine(work, "mrp", "zamok"), "");

            Assert.Equal(40, Store("1001;2\n", "1", "1", "x"));

            Assert.True(File.Exists(Path.Combine(work, "mrp", "zamok")));
        }

        [Fact]
        public void CardsExportsTheSummedStockPerPlu()
        {
            Directory.CreateDirectory(Path.Combine(work, "mrp"));
            Store("1001;2\n1002;1,5\n", "1", "1", "5");
            Store("1001;3\n", "1", "1", "5");
            File.WriteAllText(Path.Combine(work, "KARTY.txt"), "old");

            // For PLU 1001, the issues of 2 and 3 sum to -5, and the old export's text is
            // replaced.
            Cards("KARTY");

            Assert.Equal("0", Read("VratHod.txt"));
            Assert.Equal("1001;-5\n1002;-1,5\n", Read("KARTY.txt"));
        }

        [Fact]
        public void CardsLogsTheLedgerErrorAndLeavesNoExport()
        {
            Directory.CreateDirectory(Path.Combine(work, "mrp"));
            Cards("KARTY");
            // The non-recursive delete only succeeds if the first run left mrp empty, so the
            // second run finds no ledger folder.
            Directory.Delete(Path.Combine(work, "mrp"));

            Cards("KARTY");

            Assert.Equal("050", Read("VratHod.txt"));
            Assert.False(File.Exists(Path.Combine(work, "KARTY.txt")));
        }
    }
}
