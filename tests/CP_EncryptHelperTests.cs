/*
 * Checks that CP_EncryptHelper turns a non-ASCII file name into different text and back with the
 * key the upload server also uses for the name field, and that an empty key or empty text gives an
 * empty string in both directions.
 */
using Xunit;

namespace UploadEx.Tests
{
    public class CP_EncryptHelperTests
    {
        [Fact]
        public void FileNameEncryptedWithTheProgramsKeyDecryptsBack()
        {
            string encrypted = CP_EncryptHelper.EncryptCode("M20", "报告.txt");

            Assert.NotEqual("报告.txt", encrypted);
            Assert.Equal("报告.txt", CP_EncryptHelper.DecryptCode("M20", encrypted));
        }

        [Fact]
        public void EmptyKeyOrTextGivesEmpty()
        {
            Assert.Equal("", CP_EncryptHelper.EncryptCode("", "报告.txt"));
            Assert.Equal("", CP_EncryptHelper.EncryptCode("M20", ""));
            Assert.Equal("", CP_EncryptHelper.DecryptCode("", "123"));
            Assert.Equal("", CP_EncryptHelper.DecryptCode("M20", ""));
        }
    }
}
