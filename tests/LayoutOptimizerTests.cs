/*
 * Tests for the layout line optimizer. Each test writes a small project file, runs either the
 * program's entry point or LayoutLineOptimizer.OptimizeLines on it, and reads back every LayLine
 * to compare against expected strings. Some tests build a LayLineList from XML, or LayLine objects
 * directly, to check merging, covering, StripID numbering and the refusal of bad input. The
 * assembly attribute turns off parallel test runs for the whole test assembly. That matters
 * because RunProgram swaps the global Console.Out, and other test classes change the working
 * directory and bind fixed ports.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using LayoutOptimizer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class LayoutOptimizerTests
    {
        /// <summary>
        /// Builds one LayLine element in the order the optimizer reads it. Doubles are interpolated
        /// with the current culture, which is harmless here because every test passes whole
        /// numbers.
        /// </summary>
        static string Line(string id, double x1, double y1, double x2, double y2, double thick, int level, int sort, string code)
        {
            return $"<LayLine><StripID>{id}</StripID><X1>{x1}</X1><Y1>{y1}</Y1><X2>{x2}</X2><Y2>{y2}</Y2>" +
                $"<LineThick>{thick}</LineThick><StripLevel>{level}</StripLevel><SortCode>{sort}</SortCode><LineCode>{code}</LineCode></LayLine>";
        }

        /// <summary>
        /// Wraps the lines in the nested Result/LayoutList/Layout/LayLineList path. The
        /// &lt;Other&gt; sibling lets a test check that content outside the line list survives the
        /// rewrite.
        /// </summary>
        static string Project(params string[] lines)
        {
            return "<SydevanOptimizerProject><Result><LayoutList><Layout><LayLineList>" + string.Concat(lines) +
                "</LayLineList></Layout></LayoutList></Result><Other>kept</Other></SydevanOptimizerProject>";
        }

        static string TempFile(string text)
        {
            // A GUID in "N" format gives each test a file name of its own, so runs do not
            // overwrite each other's input.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllText(path, text);
            return path;
        }

        static string[] Lines(string path)
        {
            var doc = new XmlDocument();
            doc.Load(path);
            // "//LayLine" takes lines from anywhere in the document, in document order. Only
            // StripID, the coordinates and LineCode are compared; thickness, level and sort code
            // are dropped. A missing child element makes the indexer return null and the lambda
            // throw.
            return doc.SelectNodes("//LayLine").Cast<XmlElement>()
                .Select(e => string.Join(",", e["StripID"].InnerText, e["X1"].InnerText, e["Y1"].InnerText, e["X2"].InnerText, e["Y2"].InnerText, e["LineCode"].InnerText))
                .ToArray();
        }

        static string RunProgram(params string[] args)
        {
            var old = Console.Out;
            var sw = new StringWriter();
            Console.SetOut(sw);
            // Main is called by reflection with the argument array wrapped as its single
            // parameter. The finally block restores the console even when Main throws, since
            // reflection rethrows as TargetInvocationException.
            try { typeof(LayoutLineOptimizer).Assembly.EntryPoint.Invoke(null, new object[] { args }); }
            finally { Console.SetOut(old); }
            return sw.ToString();
        }

        [Fact]
        public void ProgramMergesOverlappingLinesOfTheFile()
        {
            string path = TempFile(Project(
                Line("7", 0, 100, 500, 100, 4, 1, 1, "A"),
                Line("8", 400, 100, 900, 100, 4, 2, 1, "A"),
                Line("9", 300, 0, 300, 100, 4, 2, 1, "A")));
            // The program rewrites the file in place, and its console output is not checked here.
            RunProgram(path);
            Assert.Equal(new[] { "1,0,100,900,100,A", "1,300,0,300,100,A" }, Lines(path));
            Assert.Contains("<Other>kept</Other>", File.ReadAllText(path));
        }

        [Fact]
        public void CoveredLineIsCutBackToItsUncoveredEnds()
        {
            string path = TempFile(Project(
                Line("1", 0, 50, 1000, 50, 2, 3, 2, "A"),
                Line("2", 400, 50, 600, 50, 4, 1, 1, "B")));
            // OptimizeLines returns 1 when it has rewritten the file; the failure cases further
            // down return 0.
            Assert.Equal(1, new LayoutLineOptimizer().OptimizeLines(path));
            // B is thicker and of a higher code: it hides the middle of A; sorted by SortCode, then distance.
            Assert.Equal(new[] { "1,400,50,600,50,B", "2,0,50,400,50,A", "3,600,50,1000,50,A" }, Lines(path));
        }

        [Fact]
        public void ThinnerOrLowerCodedLineDoesNotHideAnother()
        {
            string path = TempFile(Project(
                Line("1", 0, 50, 1000, 50, 4, 1, 1, "B"),
                Line("2", 400, 50, 600, 50, 2, 1, 1, "C"),
                Line("3", 100, 50, 200, 50, 6, 1, 1, "A")));
            Assert.Equal(1, new LayoutLineOptimizer().OptimizeLines(path));
            Assert.Equal(3, Lines(path).Length);
        }

        [Fact]
        public void MergedLineIsTakenOutAndNotAnEqualLineOfAnotherCode()
        {
            // The second A line merges into the first; the B line at the same place stays and merges with the last.
            var list = LayLineList.FromXml("<LayLineList>" +
                Line("", 0, 100, 500, 100, 4, 1, 1, "A") + Line("", 400, 100, 900, 100, 4, 1, 1, "B") +
                Line("", 400, 100, 900, 100, 4, 1, 1, "A") + Line("", 800, 100, 1200, 100, 4, 1, 1, "B") + "</LayLineList>");
            list.MergeLines();
            // The expected A line ends at 400, not 900: after merging, it is cut back where the
            // merged B line, running from 400 to 1200, covers it. OrderBy makes the comparison
            // independent of list order.
            Assert.Equal(new[] { "LayLine(0,100,400,100,4) A", "LayLine(400,100,1200,100,4) B" },
                list.LayLines.Select(l => l + " " + l.LineCode).OrderBy(t => t));
        }

        [Fact]
        public void StripIdCountsPerRunOfOneOrientation()
        {
            // Sort codes 1, 1, 2, 3 keep this order: two horizontal lines, then a vertical one,
            // then a horizontal one again.
            var list = LayLineList.FromXml("<LayLineList>" +
                Line("", 0, 0, 10, 0, 1, 1, 1, "A") + Line("", 0, 20, 10, 20, 1, 1, 1, "A") +
                Line("", 30, 0, 30, 10, 1, 1, 2, "A") + Line("", 0, 40, 10, 40, 1, 1, 3, "A") + "</LayLineList>");
            list.MergeLines();
            // Numbering restarts at 1 whenever the orientation changes, so the last horizontal
            // line is 1 again rather than 3.
            Assert.Equal(new[] { "1", "2", "1", "1" }, list.LayLines.Select(l => l.StripID));
        }

        [Fact]
        public void LinesTouchingAtOneEndMergeOnlyWithEqualCodeAndThickness()
        {
            // Constructor arguments are x1, y1, x2, y2, thickness, level, sort code and code, as
            // the ToString, StripLevel and SortCode checks below show.
            var a = new LayLine(0, 0, 10, 0, 1, 2, 1, "A");
            Assert.True(a.CanMerge(new LayLine(10, 0, 20, 0, 1, 1, 1, "A")));
            Assert.False(a.CanMerge(new LayLine(10, 0, 20, 0, 2, 1, 1, "A")));
            Assert.False(a.CanMerge(new LayLine(10, 0, 20, 0, 1, 1, 1, "B")));
            // Starting at x=11 leaves a gap of 1 after a's end at 10, so the two lines do not
            // touch.
            Assert.False(a.CanMerge(new LayLine(11, 0, 20, 0, 1, 1, 1, "A")));
            // A parallel line offset by one unit cannot be merged, and Merge throws rather than
            // returning false.
            Assert.Throws<NotSupportedException>(() => a.Merge(new LayLine(0, 1, 10, 1, 1, 1, 1, "A")));
            // The other line is given reversed (20 to 5) and overlaps a. The result still runs 0
            // to 20 and takes level 1 and sort code 3 from the merged-in line.
            a.Merge(new LayLine(20, 0, 5, 0, 1, 1, 3, "A"));
            Assert.Equal("LayLine(0,0,20,0,1)", a.ToString());
            Assert.Equal(1, a.StripLevel);
            Assert.Equal(3, a.SortCode);
        }

        [Fact]
        public void BrokenOrMissingFileGivesZeroAndStaysAsItWas()
        {
            string text = Project(Line("1", 10, 0, 0, 0, 1, 1, 1, "A"), Line("2", 0, 0, 5, 0, 1, 1, 1, "A"));
            string path = TempFile(text);
            // For this file OptimizeLines returns 0, and the text is compared byte for byte to
            // show it was not rewritten.
            Assert.Equal(0, new LayoutLineOptimizer().OptimizeLines(path));
            Assert.Equal(text, File.ReadAllText(path));
            Assert.Equal(0, new LayoutLineOptimizer().OptimizeLines(path + ".missing"));
            // A line whose two ends are the same point is refused by the constructor itself.
            Assert.Throws<InvalidOperationException>(() => new LayLine(5, 2, 5, 2, 1, 1, 1, "A"));
        }

        [Fact]
        public void ProgramReportsMissingArgumentAndMissingFile()
        {
            // Both cases print a message to the console instead of throwing out of Main.
            Assert.Contains("missing argument", RunProgram());
            Assert.Contains("file does not exist", RunProgram("/nonexistent/x.xml"));
        }
    }
}
