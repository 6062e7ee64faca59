/*
 * Checks the importer that reads measured attack timings from JSON text into an AttackTimingBook.
 * A one-creature atlas must import and be readable back by creature and item name. Malformed or
 * foreign text must fail with zero imported and a non-empty detail message.
 */
using Altarex.Valheim.LivingCompanion.Core;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.CoreAB
{
    public class AttackTimingImportTests
    {
        /// <summary>
        /// Two entries share the item Greydwarf_attack, with 4 and 5 samples. The throw carries a
        /// problem text, and the kick has only 2 samples.
        /// </summary>
        const string Atlas = @"{ ""schema_version"": 1, ""creatures"": [ { ""prefab"": ""Greydwarf"", ""attacks"": [
            { ""item"": ""Greydwarf_attack"", ""slot"": ""primary"", ""problem"": null, ""samples_valid"": 4,
              ""stats_s"": { ""windup_to_hit"": {""mean"":0.8}, ""hit_to_end"": {""mean"":1.0}, ""duration"": {""mean"":1.8} } },
            { ""item"": ""Greydwarf_attack"", ""samples_valid"": 5,
              ""stats_s"": { ""windup_to_hit"": {""mean"":1.0}, ""hit_to_end"": {""mean"":1.0}, ""duration"": {""mean"":2.0} } },
            { ""item"": ""Greydwarf_throw"", ""slot"": ""secondary"", ""problem"": ""clip missing"", ""samples_valid"": 9,
              ""stats_s"": { ""windup_to_hit"": {""mean"":0.5} } },
            { ""item"": ""Greydwarf_kick"", ""samples_valid"": 2, ""stats_s"": { ""windup_to_hit"": {""mean"":0.5} } } ] } ] }";

        [Fact]
        public void MeasuredAttackTimingsFillTheBook()
        {
            var book = new AttackTimingBook();
            Assert.True(AttackTimingJson.TryImport(Atlas, book, out int imported, out _));
            Assert.Equal(1, imported);
            Assert.True(book.TryGet("Greydwarf", "Greydwarf_attack", false, out AttackTiming t));
            // 0.9 is the plain mean of the windups 0.8 and 1.0; a sample-weighted mean would give
            // about 0.911, outside the three-decimal check. Samples 9 is the sum of 4 and 5.
            Assert.Equal(0.9f, t.WindupToHit, 3);
            Assert.Equal(9, t.Samples);
        }

        /// <summary>
        /// Rows in order: empty text, a trailing comma, a repeated key, a raw control character in
        /// a string, a leading-zero number, text after the value, twenty nested arrays, and
        /// well-formed JSON without a creatures key.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("{\"creatures\": [1, 2,]}")]
        [InlineData("{\"creatures\": [], \"creatures\": []}")]
        [InlineData("{\"creatures\": [\"a\u0001b\"]}")]
        [InlineData("{\"creatures\": [01]}")]
        [InlineData("{\"creatures\": []} trailing")]
        [InlineData("[[[[[[[[[[[[[[[[[[[[]]]]]]]]]]]]]]]]]]]")]
        [InlineData("{\"animals\": []}")]
        public void MalformedOrForeignTextIsRefused(string json)
        {
            var book = new AttackTimingBook();
            Assert.False(AttackTimingJson.TryImport(json, book, out int imported, out string detail));
            Assert.Equal(0, imported);
            Assert.NotEqual("", detail);
        }
    }
}
