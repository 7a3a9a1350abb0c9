/*
 * Checks that MD5Value.GetMD5HashFromFile gives the lowercase hex MD5 of a file's bytes, and that
 * a missing file gives an empty string instead of an exception.
 */
using System.IO;
using Xunit;

namespace UploadEx.Tests
{
    public class MD5ValueTests
    {
        [Fact]
        public void FileGivesItsContentsMD5InLowerCaseHexAlsoWhileOpenForReading()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "hello");
            try
            {
                Assert.Equal("5d41402abc4b2a76b9719d911017c592", MD5Value.GetMD5HashFromFile(path));
                // File.OpenRead keeps the file open for reading, so the second call passes only if
                // GetMD5HashFromFile can open a file that is already open for reading.
                using (File.OpenRead(path))
                {
                    Assert.Equal("5d41402abc4b2a76b9719d911017c592", MD5Value.GetMD5HashFromFile(path));
                }
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void MissingFileGivesEmpty()
        {
            Assert.Equal("", MD5Value.GetMD5HashFromFile(Path.Combine(Path.GetTempPath(), "no-such-file.bin")));
        }
    }
}
