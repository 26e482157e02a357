/*
 * These tests write small substitution files, one key and value per line, and check how
 * Substitutes loads and applies them. ReplaceSubsts applies the pairs in file order, so one pair
 * can rewrite the output of an earlier one. Separators sets the character that splits each line,
 * and a failed or empty load leaves no substitutions.
 */
using System;
using System.IO;
using Xunit;

namespace ZensaRia.Tests {
    public class SubstitutesTests : IDisposable {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public SubstitutesTests() {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose() {
            Directory.Delete(_dir, true);
        }

        private string WriteFile(params string[] lines) {
            string name = Path.Combine(_dir, Path.GetRandomFileName() + ".txt");
            File.WriteAllLines(name, lines);
            return name;
        }

        [Fact]
        public void AppliesLinesInFileOrder() {
            Substitutes substitutes = new Substitutes();
            // Blank lines, whitespace-only lines and lines with an empty key are skipped. With
            // three parts, x becomes "yz": the parts after the key run together.
            string name = WriteFile("cat|dog", "", "   ", "|skipped", "dog|wolf", "x|y|z");
            substitutes.ReadSubstitute(name);

            Assert.Equal(name, substitutes.SubstituteFile);
            // "cat" first becomes "dog", and the later line then turns "dog" into "wolf".
            Assert.Equal("a wolf and yz", substitutes.ReplaceSubsts("a cat and x"));
        }

        [Fact]
        public void UsesTheGivenSeparators() {
            Substitutes substitutes = new Substitutes();
            substitutes.Separators = ";";
            // With ";" as the separator, "a|b" is the whole key.
            substitutes.ReadSubstitute(WriteFile("a|b;c"));
            Assert.Equal("c", substitutes.ReplaceSubsts("a|b"));
        }

        [Fact]
        public void EmptyNameOrMissingFileClearsTheSubstitutions() {
            Substitutes substitutes = new Substitutes();
            substitutes.ReadSubstitute(WriteFile("cat|dog"));
            substitutes.ReadSubstitute(string.Empty);
            Assert.Equal(string.Empty, substitutes.SubstituteFile);
            Assert.Equal("cat", substitutes.ReplaceSubsts("cat"));

            substitutes.ReadSubstitute(WriteFile("cat|dog"));
            // A missing file throws, but the earlier pairs are already gone, as the next asserts
            // show.
            Assert.Throws<FileNotFoundException>(() => substitutes.ReadSubstitute(Path.Combine(_dir, "missing.txt")));
            Assert.Equal(string.Empty, substitutes.SubstituteFile);
            Assert.Equal("cat", substitutes.ReplaceSubsts("cat"));
        }
    }
}
