/*
 * Tests the xcon command line by reflecting into Program's non-public static Main and
 * parseArguments: Main's console output is captured as text, and parseArguments' returned
 * Arguments is inspected field by field.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace ElvaTix.Conversion {
	
	public class ProgramTests {
		
		static string run(params string[] args) {
			// Capture what Main prints
			TextWriter console = Console.Out;
			StringWriter output = new StringWriter();
			// Console.Out is process-wide, so the finally block restores it even if Main throws;
			// otherwise later tests would write into this discarded writer.
			Console.SetOut(output);
			try {
				// The array is wrapped in object[] so it reaches Main as its single string[]
				// parameter instead of being spread as separate arguments.
				typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
			}
			finally {
				Console.SetOut(console);
			}
			return output.ToString();
		}
		
		static Arguments parse(params string[] args) {
			return (Arguments)typeof(Program).GetMethod("parseArguments", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
		}
		
		[Fact]
		public void HelpAndNoArgumentsPrintUsage() {
			Assert.Contains("Usage: xcon [options] <source> <destination>", run("-help"));
			Assert.Contains("Usage: xcon [options] <source> <destination>", run());
		}
		
		[Fact]
		public void UnknownFlagAndThirdNamePrintSyntaxError() {
			Assert.Contains("Syntax error!", run("-x"));
			Assert.Contains("Syntax error!", run("a.xaml", "b.png", "c.png"));
		}
		
		[Fact]
		public void FormatAndSourceGiveDerivedDestination() {
			Arguments arguments = parse("-format=tiff", "dir/a.xaml");
			Assert.Equal(Formats.Tiff, arguments.Format);
			Assert.Equal("dir/a.xaml", arguments.SourceFilename);
			// The expected destination keeps the source path and swaps the extension for the
			// format's: dir/a.xaml with tiff gives dir/a.tif.
			Assert.Equal("dir/a.tif", arguments.DestinationFilename);
			// A second name replaces the derived destination
			Assert.Equal("out.png", parse("-format=tiff", "dir/a.xaml", "out.png").DestinationFilename);
			// A dot in a folder name is no extension
			Assert.Equal("john.doe/drawing.bmp", parse("john.doe/drawing").DestinationFilename);
		}
		
		[Fact]
		public void NumericOptionsSetOnlyWhenTheyParse() {
			Arguments arguments = parse("-width=640", "-height=480", "-dpi=abc");
			Assert.Equal(640, arguments.Width);
			Assert.Equal(480, arguments.Height);
			// "abc" does not parse, so Dpi is expected to keep 96 rather than fail.
			Assert.Equal(96, arguments.Dpi);
		}
	}
}
