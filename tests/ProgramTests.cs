/*
 * Each test lays out database, table and row folders under stubs/data in a fresh working
 * directory, runs a built program through dotnet, and checks its exit code, its combined output
 * and the row folders it leaves.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    public class ProgramTests
    {
        // A fresh folder with its own stubs/data, the working directory that the program runs in.
        private readonly string dir = Directory.CreateTempSubdirectory().FullName;

        private string Data(string path)
        {
            return Directory.CreateDirectory(Path.Combine(dir, "stubs", "data", path)).FullName;
        }

        // Runs the built program as its users do, and gives its exit code and output.
        private (int, string) Run(string program)
        {
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, program + ".dll"))
            {
                WorkingDirectory = dir,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(start))
            {
                // Reading stderr asynchronously while stdout is read to its end keeps the child
                // from blocking on a full error pipe.
                var stderr = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd() + stderr.Result;
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        [Fact]
        public void ReadPrintsOnlyTheFirstPhotoBytes()
        {
            File.WriteAllBytes(Path.Combine(Data("Northwind/employees2/1"), "Photo"), new byte[] { 1, 2, 255 });
            File.WriteAllBytes(Path.Combine(Data("Northwind/employees2/2"), "Photo"), new byte[] { 9 });

            // Row folders sort ordinally, so "1" comes before "2", and its bytes 1, 2 and 255
            // printed without separators give "12255".
            Assert.Equal((0, "12255"), Run("FileStreamRead"));
        }

        [Fact]
        public void ReadFailsWithoutTheTable()
        {
            // The database folder exists, so Open succeeds, but the missing employees2 folder
            // makes ExecuteReader throw.
            Data("Northwind");

            (int code, string output) = Run("FileStreamRead");

            Assert.NotEqual(0, code);
            Assert.Contains("Invalid object name 'employees2'.", output);
        }

        [Fact]
        public void InsertKeepsOneRowWithItsResume()
        {
            string student = Data("FileStreamDB/student");

            Assert.Equal((0, ""), Run("FileStreamInsert"));
            // One remaining row shows the insert was committed, since Dispose deletes uncommitted
            // rows.
            string row = Assert.Single(Directory.GetDirectories(student));
            Assert.Equal("Resume", File.ReadAllText(Path.Combine(row, "Resume")));
            Assert.Contains("'Mary'", File.ReadAllText(Path.Combine(row, "values")));
        }
    }
}
