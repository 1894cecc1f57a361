/*
 * Tests the embedded font catalog and the strict JSON parser. The catalog tests load the shipped
 * resources and require the catalog to be pinned, and a one-byte change or a test-only load must
 * fail pinning. They also check that the validator refuses unknown, missing or mistyped keys. The
 * parser tests check that exact number text is kept, that JSON types map to .NET types, and that
 * malformed JSON, invalid UTF-8 and oversized input are refused.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Bribetro.LostArkManager.Catalog;
using Bribetro.LostArkManager.Startup;
using Xunit;

namespace Bribetro.LostArkManager.Tests
{
    public class CatalogTests
    {
        /// <summary>
        /// Copies the embedded catalog resource into a new array on each call, so a test can change
        /// its bytes without affecting other calls.
        /// </summary>
        private static byte[] ShippedCatalog()
        {
            using (Stream stream = typeof(ManagerResources).Assembly.GetManifestResourceStream(ManagerResources.FontCatalogResource))
            using (MemoryStream copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }

        [Fact]
        public void LoadAcceptsTheShippedResourcesAndPinsTheCatalog()
        {
            ManagerResourceBundle bundle = ManagerResources.Load();
            CatalogV3Loader.RequirePinnedForProduction(bundle.FontCatalog);
            Assert.NotNull(bundle.FontCatalog.Get("font-zh-tw"));
            Assert.Null(bundle.FontCatalog.Get("font-ja"));
        }

        [Fact]
        public void PinRefusesACatalogChangedByOneByteAndTestCatalogsAreNotPinned()
        {
            byte[] bytes = ShippedCatalog();
            // Overwrites the second-to-last byte with a space; even this one-byte change must make
            // the pinned check throw.
            bytes[bytes.Length - 2] = (byte)' ';
            Assert.Throws<InvalidDataException>(() => CatalogV3Loader.ValidatePinnedEmbedded(bytes));
            // ValidateForTest accepts the same content, but its result is not pinned, so the
            // production requirement refuses it.
            InstallCatalogV3 unpinned = CatalogV3Loader.ValidateForTest(ShippedCatalog());
            Assert.Throws<InvalidDataException>(() => CatalogV3Loader.RequirePinnedForProduction(unpinned));
        }

        /// <summary>
        /// The three cases are an added unknown key, a removed revision line, and a number changed
        /// into a string.
        /// </summary>
        [Theory]
        [InlineData("\"revision\": 3,", "\"revision\": 3, \"extra\": 1,")]
        [InlineData("\"revision\": 3,", "")]
        [InlineData("\"displayOrder\": 1,", "\"displayOrder\": \"1\",")]
        public void ValidatorRefusesUnknownMissingOrMistypedKeys(string from, string to)
        {
            string text = Encoding.UTF8.GetString(ShippedCatalog());
            Assert.Throws<InvalidDataException>(() => CatalogV3Validator.Validate(Encoding.UTF8.GetBytes(text.Replace(from, to))));
        }

        [Fact]
        public void ParserKeepsTheExactNumberTokenAndMapsTypes()
        {
            Dictionary<string, object> root = (Dictionary<string, object>)StrictJsonParser.ParseUtf8(Encoding.UTF8.GetBytes("{\"a\":2.50,\"b\":[true,null,\"x\\u00e9\"],\"c\":-0}"), 100);
            JsonNumber a = (JsonNumber)root["a"];
            Assert.Equal("2.50", a.Raw);
            Assert.False(a.IsInteger);
            Assert.True(((JsonNumber)root["c"]).IsInteger);
            List<object> b = (List<object>)root["b"];
            Assert.Equal(true, b[0]);
            Assert.Null(b[1]);
            Assert.Equal("xé", b[2]);
        }

        /// <summary>
        /// In order: a duplicate key, trailing text after the value, a leading zero, single quotes,
        /// a trailing comma, and an escaped lone high surrogate.
        /// </summary>
        [Theory]
        [InlineData("{\"a\":1,\"a\":2}")]
        [InlineData("{\"a\":1} x")]
        [InlineData("{\"a\":01}")]
        [InlineData("{'a':1}")]
        [InlineData("[1,]")]
        [InlineData("{\"a\":\"\\ud800\"}")]
        public void ParserRefusesMalformedJson(string json)
        {
            Assert.Throws<InvalidDataException>(() => StrictJsonParser.ParseUtf8(Encoding.UTF8.GetBytes(json), 100));
        }

        [Fact]
        public void ParserRefusesInvalidUtf8AndInputOverTheCap()
        {
            // 0xC3 starts a two-byte sequence, but 0x28 is not a continuation byte, so the string
            // is invalid UTF-8.
            Assert.Throws<InvalidDataException>(() => StrictJsonParser.ParseUtf8(new byte[] { (byte)'"', 0xC3, 0x28, (byte)'"' }, 100));
            // "[1,2,3]" is 7 bytes, one more than the cap of 6, so it is refused even though it is
            // valid JSON.
            Assert.Throws<InvalidDataException>(() => StrictJsonParser.ParseUtf8(Encoding.UTF8.GetBytes("[1,2,3]"), 6));
        }
    }
}
