using Xunit;

namespace BellaRa.Tests
{
    public class JsonLiteTests
    {
        [Fact]
        public void GetStringDecodesEscapesAndUnicodeCodes()
        {
            string json = "{\"type\":\"save-as\",\"suggestedName\":\"a\\\"b\\\\c\\n\\t\\u5bfc\\u51fa.csv\"}";
            Assert.Equal("a\"b\\c\n\t导出.csv", JsonLite.GetString(json, "suggestedName"));
        }

        [Fact]
        public void GetStringReadsTrueAndFalseAndNothingElseThatIsNotAString()
        {
            string json = "{\"multiple\": TRUE,\"overwrite\":false,\"count\":3}";
            Assert.Equal("true", JsonLite.GetString(json, "multiple"));
            Assert.True(JsonLite.GetBool(json, "multiple"));
            Assert.Equal("false", JsonLite.GetString(json, "overwrite"));
            Assert.False(JsonLite.GetBool(json, "overwrite"));
            Assert.Equal("", JsonLite.GetString(json, "count"));
        }

        [Fact]
        public void MissingKeyGivesEmptyAndFalse()
        {
            string json = "{\"type\":\"open-files\",\"id\":\"7\"}";
            Assert.Equal("", JsonLite.GetString(json, "title"));
            Assert.False(JsonLite.GetBool(json, "multiple"));
        }

        [Fact]
        public void EscapeChangesOnlyBackslashQuoteAndControlCharacters()
        {
            Assert.Equal("C:\\\\x\\\"y\\n\\r\\t/导出", JsonLite.Escape("C:\\x\"y\n\r\t/导出"));
            Assert.Equal("", JsonLite.Escape(null));
        }

        [Fact]
        public void DialogRequestNeedsJsonNamingADialogType()
        {
            Assert.True(ShellFileDialog.LooksLikeDialogRequest("{\"type\":\"save-as\",\"id\":\"1\"}"));
            Assert.True(ShellFileDialog.LooksLikeDialogRequest("{\"type\":\"open-files\",\"id\":\"2\"}"));
            Assert.False(ShellFileDialog.LooksLikeDialogRequest("save-as"));
            // A single leading space is enough to refuse the text, so the check begins at the very
            // first character.
            Assert.False(ShellFileDialog.LooksLikeDialogRequest(" {\"type\":\"save-as\"}"));
            // Well-formed JSON naming any other type is refused too.
            Assert.False(ShellFileDialog.LooksLikeDialogRequest("{\"type\":\"print\",\"id\":\"3\"}"));
            Assert.False(ShellFileDialog.LooksLikeDialogRequest(null));
        }
    }
}
