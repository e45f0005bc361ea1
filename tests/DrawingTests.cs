/*
 * Checks TALVOTO's drawing functions through the example console: each test sends AutoLISP lines
 * with Run and compares the text that comes back, which is what the function writes followed by
 * its printed result. OpenDrawing saves the Dxf constant in a new folder and makes it the active
 * document by building a fresh Example.Lisp on it.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    public class DrawingTests : Session
    {
        // Two named blocks inserted (Window once in model space, Door there and inside Window), an anonymous block and
        // an external reference, and a custom property in the header; pairs of group code and value, one a line.
        const string Dxf = "0 SECTION 2 HEADER 9 $CUSTOMPROPERTYTAG 1 Project 9 $CUSTOMPROPERTY 1 Bridge 0 ENDSEC "
            + "0 SECTION 2 BLOCKS 0 BLOCK 2 *Model_Space 70 0 0 ENDBLK 0 BLOCK 2 Door 70 0 0 ENDBLK "
            + "0 BLOCK 2 Window 70 0 0 INSERT 2 Door 0 ENDBLK 0 BLOCK 2 *U1 70 1 0 ENDBLK 0 BLOCK 2 Xref1 70 4 0 ENDBLK 0 ENDSEC "
            + "0 SECTION 2 ENTITIES 0 INSERT 2 Door 0 INSERT 2 Window 0 INSERT 2 *U1 0 ENDSEC 0 EOF";

        void OpenDrawing()
        {
            string file = Path.Combine(NewFolder(), "drawing.dxf");
            // Spaces become newlines, giving the one-item-a-line layout of DXF, so no name or
            // value in Dxf may contain a space.
            File.WriteAllText(file, Dxf.Replace(' ', '\n'));
            Lisp = new Example.Lisp(file);
        }

        [Fact]
        public void PropertiesAreSetReadListedAndRemoved()
        {
            OpenDrawing();
            Assert.Equal("(\"Author\" . \"Ann\")", Run("(alxa-cdp-set \"Author\" \"Ann\")"));
            // A different case names the same property: the value is replaced, and the key keeps
            // its first spelling, Author.
            Assert.Equal("(\"Author\" . \"Bob\")", Run("(alxa-cdp-set \"AUTHOR\" \"Bob\")"));
            // The header's property comes before the one this test added.
            Assert.Equal("((\"Project\" . \"Bridge\") (\"Author\" . \"Bob\"))", Run("(alxa-cdp-list)"));
            Assert.Equal("\"Bob\"", Run("(alxa-cdp-get \"author\")"));
            Assert.Equal("T", Run("(alxa-cdp-remove \"PROJECT\")"));
            Assert.Equal("nil", Run("(alxa-cdp-remove \"Project\")"));
            Assert.Equal("nil", Run("(alxa-cdp-get \"Project\")"));
            Assert.Equal("((\"Author\" . \"Bob\"))", Run("(alxa-cdp-list)"));
        }

        [Fact]
        public void PropertyArgumentsAreChecked()
        {
            // A wrong call writes its message and returns nil, so each expected text ends in nil.
            Assert.Equal("\nTALVOTO error: (alxa-cdp-set propertyname value): invalid char in key nil", Run("(alxa-cdp-set \"a=b\" \"x\")"));
            Assert.Equal("\nTALVOTO error: (alxa-cdp-set propertyname value): too few arguments nil", Run("(alxa-cdp-set \"a\")"));
            Assert.Equal("\nTALVOTO error: (alxa-cdp-set propertyname value): bad argument type: stringp 2 nil", Run("(alxa-cdp-set \"a\" 2)"));
            Assert.Equal("\nTALVOTO error: (alxa-cdp-get propertyname): bad argument type: stringp nil nil", Run("(alxa-cdp-get nil)"));
            Assert.Equal("\nTALVOTO error: (alxa-cdp-list): no arguments allowed nil", Run("(alxa-cdp-list 1)"));
            Assert.Equal("nil", Run("(alxa-cdp-list)"));
        }

        [Fact]
        public void NamedBlocksAndTheirReferencesAreListed()
        {
            OpenDrawing();
            // Only Door and Window are listed: *Model_Space, the anonymous *U1 and the external
            // reference Xref1 are left out. Entity names are matched by pattern rather than
            // compared.
            Assert.Matches(new Regex(@"^\(\(""Door"" \. <Entity name: \w+>\) \(""Window"" \. <Entity name: \w+>\)\)$"), Run("(alxa-block-list)"));
            // Door has two references, one in model space and one inside Window, and its name
            // matches without regard to case.
            Assert.Matches(new Regex(@"^\(<Entity name: \w+> <Entity name: \w+>\)$"), Run("(alxa-block-list-byname \"door\")"));
            Assert.Matches(new Regex(@"^\(<Entity name: \w+>\)$"), Run("(alxa-block-list-byname \"Window\")"));
            Assert.Equal("nil", Run("(alxa-block-list-byname \"Nope\")"));
            Assert.Equal("\nTALVOTO error: (alxa-block-list-byname blockname): too few arguments nil", Run("(alxa-block-list-byname)"));
        }

        [Fact]
        public void RadiusIsReadFromAPoint()
        {
            // The reply 4,5 lies 3 and 4 away from (1 1 0) in X and Y, so the radius is the square
            // root of 9 plus 16, printed 5.0.
            Assert.Equal("\nSpecify radius: 5.0", Run("(alxa-getradius '(1.0 1.0 0.0))", "4,5\n"));
            // A 2D point with a 3D reply works too, and the given prompt replaces the default one.
            Assert.Equal("Radius: 5.0", Run("(alxa-getradius '(1 1) \"Radius: \")", "1,6,0\n"));
            Assert.Equal("\nSpecify radius: nil", Run("(alxa-getradius '(1.0 1.0 0.0))", "\n"));
            Assert.Equal("\nTALVOTO error: (alxa-getradius pt [msg]): bad argument type: point 1 nil", Run("(alxa-getradius 1)"));
            Assert.Equal("\nTALVOTO error: (alxa-getradius pt [msg]): too few arguments nil", Run("(alxa-getradius)"));
        }
    }
}
