/*
 * Compares the hand-written connector in src/TorleRelUI.cs with the MainWindow.g.cs the markup
 * compiler produced, so that ids, fields and types stay in step.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace TorleRel.Tests
{
    public class ViewConnectorTests
    {
        /// <summary>
        /// Each match gives "id field type" for a case that assigns the target to a field, in
        /// source order.
        /// </summary>
        static string[] Cases(string code) =>
            Regex.Matches(code, @"case (\d+):\s*this\.(\w+) = \(\(([\w.]+)\)\(target\)\);")
                 .Select(m => m.Groups[1].Value + " " + m.Groups[2].Value + " " + m.Groups[3].Value).ToArray();

        [Fact]
        public void MarkupCompilerConnectsTheSameIdsFieldsAndTypesAsTheHandWrittenConnector()
        {
            string root = Repo.Root;
            // Takes the newest copy by write time when several builds left one; First throws if
            // none was built.
            string generated = Directory.GetFiles(Path.Combine(root, "src", "obj"), "MainWindow.g.cs", SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc).First();
            // #line directives can sit between a case label and its assignment, which the regex's
            // \s* would not span.
            string gen = Regex.Replace(File.ReadAllText(generated), @"^\s*#line.*$", "", RegexOptions.Multiline), own = File.ReadAllText(Path.Combine(root, "src", "TorleRelUI.cs"));

            Assert.Equal(120, Cases(own).Length);
            // The count of 120 is pinned, so matching nothing on both sides cannot pass.
            Assert.Equal(Cases(own), Cases(gen));
            Assert.Matches(@"case 55:\s*\(\(System\.Windows\.Controls\.CheckBox\)\(target\)\)\.Click \+= new System\.Windows\.RoutedEventHandler\(this\.VmCheck_Click\);", gen);
        }
    }
}
