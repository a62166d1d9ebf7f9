/*
 * Converts a XAML file whose root element is a Canvas into a raster image file, driven from the
 * command line. Main hands the raw arguments to parseArguments, which fills one Arguments object;
 * that object then picks which Converter method runs and is kept by the Converter, which reads the
 * size, dpi and verbosity from it. Every conversion method follows the same sequence: load the
 * XAML, choose a size, lay out, render to a bitmap, encode one frame, write the file, and report
 * whether the file exists. Any exception from parsing, loading, rendering or saving reaches the
 * catch in Main, which prints only its message.
 */
using System;
using System.IO;
using System.Xml;

// Functionality
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace ElvaTix.Conversion {
	
	public class Program {
		
		/// <summary>
		/// Printed when -help or -? is given, and also when there are no arguments at all, because
		/// parseArguments sets Help in that case.
		/// </summary>
		static string messageHelp = @"
xcon is a simple xaml to raster converter.

Usage: xcon [options] <source> <destination>

Options:
-help, -?           show this message
-v, -verbose        show messages during conversion process
-format=[value]     encode to the specified format:
                        bmp, jpg, gif, png, tiff or wmp
-dpi=[value]        resolution in dpi
-width=[value]      raster width
-height=[value]     raster height

Examples:
xcon -help
xcon -verbose -format=jpg c:\temp\test.xaml c:\temp\test.jpg
";
		
		static string messageError = @"
Syntax error!

Run xcon with -help for more information.
";
		
		static string messageSuccess = "Successfully completed!";
		
		static string messageFailed = "Conversion failed!";
		
		/// <summary>
		/// WPF elements such as Canvas and RenderTargetBitmap must be created on a single-threaded
		/// apartment thread, so the entry point must keep this attribute.
		/// </summary>
		[STAThread]
		static void Main(string[] args) {
			try {
				// parseArguments always returns an object. Its loop stops at the first -help or
				// the first bad argument, so at most one of Error and Help is set there; Error is
				// checked first all the same.
				Arguments arguments = parseArguments(args);
				if (arguments.Error) {
					// Print Error Message
					Console.WriteLine(messageError);
				}
				else if (arguments.Help) {
					// Print Help
					Console.WriteLine(messageHelp);
				}
				else if (!String.IsNullOrEmpty(arguments.SourceFilename) && !String.IsNullOrEmpty(arguments.DestinationFilename)) {
					// Do Convert
					bool success = false;
					// The Converter keeps this Arguments object and reads Width, Height, Dpi and
					// Verbose from it during conversion, not only the file names.
					Converter converter = new Converter(arguments);
					// Every value parseArguments can assign has a case here; a Formats value
					// outside the six would leave success false without any message.
					switch(arguments.Format) {
						case Formats.Bitmap:
							success = converter.XamlToBitmap();
							break;
						case Formats.Jpeg:
							success = converter.XamlToJpeg();
							break;
						case Formats.Gif:
							success = converter.XamlToGif();
							break;
						case Formats.Png:
							success = converter.XamlToPng();
							break;
						case Formats.Tiff:
							success = converter.XamlToTiff();
							break;
						case Formats.Wmp:
							success = converter.XamlToWmp();
							break;
					}
					// Without -verbose nothing is printed on success or failure; exceptions are
					// still printed by the catch below.
					if (arguments.Verbose) {
						if (success) {
							Console.WriteLine(messageSuccess);
						}
						else {
							Console.WriteLine(messageFailed);
						}
					}
				}
				else {
					// Print Error Message
					Console.WriteLine(messageError);
				}
			}
			catch(Exception ex) {
				// Only the message is shown; for example, a missing source file or a root element
				// that is not a Canvas ends up here.
				Console.WriteLine("Error: " + ex.Message);
			}
		}

		/// <summary>
		/// Reads flags in any order; the derived destination name takes the last format given,
		/// wherever it stands.
		/// </summary>
		static Arguments parseArguments(string[] args) {
			// Parse Arguments
			Arguments arguments = new Arguments();
			// A null or empty array produces an Arguments with Help set and nothing else filled
			// in.
			if (args != null && args.Length > 0) {
				// Use just the first two ones - source and destination filenames
				int noflag = 0;
				foreach(string arg in args) {
					// The break means anything after -help is ignored, including file names.
					if (arg == "-help" || arg == "-?") {
						arguments.Help = true;
						break;
					}
					else if (arg == "-verbose" || arg == "-v") {
						arguments.Verbose = true;
						continue;
					}
					else if (arg.StartsWith("-format=")) {
						// Converter Format
						string arg_format = arg.Replace("-format=", "");
						// A bare "-format=" is skipped and leaves the current format in place.
						if (String.IsNullOrEmpty(arg_format)) {
                            continue;
                        }
						// Matching is exact and case-sensitive, so "PNG" or "jpeg" match no case
						// and leave the format unchanged without an error. A later -format flag
						// overrides an earlier one.
						switch(arg_format) {
							case "bmp":
								arguments.Format = Formats.Bitmap;
								break;
							case "jpg":
								arguments.Format = Formats.Jpeg;
								break;
							case "gif":
								arguments.Format = Formats.Gif;
								break;
							case "png":
								arguments.Format = Formats.Png;
								break;
							case "tiff":
								arguments.Format = Formats.Tiff;
								break;
							case "wmp":
								arguments.Format = Formats.Wmp;
								break;
						}
					}
					else if (arg.StartsWith("-dpi=")) {
						// Dots Per Inch
						int dpi = 0;
						string arg_dpi = arg.Replace("-dpi=", "");
						// A non-numeric value such as "-dpi=abc" fails TryParse and leaves the
						// default of 96; a value that parses is stored as it is.
						if (!String.IsNullOrEmpty(arg_dpi) && Int32.TryParse(arg_dpi, out dpi)) {
							arguments.Dpi = dpi;
						}
					}
					else if (arg.StartsWith("-width=")) {
						// Raster Width
						int width = 0;
						string arg_width = arg.Replace("-width=", "");
						if (!String.IsNullOrEmpty(arg_width) && Int32.TryParse(arg_width, out width)) {
							arguments.Width = width;
						}
					}
					else if (arg.StartsWith("-height=")) {
						// Raster Height
						int height = 0;
						string arg_height = arg.Replace("-height=", "");
						if (!String.IsNullOrEmpty(arg_height) && Int32.TryParse(arg_height, out height)) {
							arguments.Height = height;
						}
					}
					else if (!arg.StartsWith("-")) {
						// The first bare argument is the source and the second the destination;
						// a third is a syntax error.
						if (noflag == 0) {
							arguments.SourceFilename = arg;
						}
						else if (noflag == 1) {
							arguments.DestinationFilename = arg;
						}
						else {
							// Syntax error - too many arguments
							arguments.Error = true;
							break;
						}
						noflag++;
					}
					else {
						// Syntax error - couldn't parse
						arguments.Error = true;
						break;
					}
				}
				// A source with no destination name derives one from the source
				if (noflag == 1) {
					// Set destination with new extension only
					string ext = String.Empty;
					// The extension comes from the format set by the last -format flag.
					switch(arguments.Format) {
						case Formats.Bitmap:
							ext = "bmp";
							break;
						case Formats.Jpeg:
							ext = "jpg";
							break;
						case Formats.Gif:
							ext = "gif";
							break;
						case Formats.Png:
							ext = "png";
							break;
						case Formats.Tiff:
							// TIFF output gets the three-letter extension "tif", although the flag
							// value is "tiff".
							ext = "tif";
							break;
						case Formats.Wmp:
							ext = "wmp";
							break;
					}
					// Replaces only the file name's extension, e.g. "c:\temp\test.xaml" with png
					// gives "c:\temp\test.png"; a name with no extension gets ".png" added, even
					// in a folder with a dot in its name.
					arguments.DestinationFilename = Path.ChangeExtension(arguments.SourceFilename, ext);
				}
			}
			else {
				// No arguments
				arguments.Help = true;
			}
			return arguments;
		}
	}
	
	public class Converter {
		
		/// <summary>
		/// This is the shared state for all six conversion methods and is set once in the
		/// constructor.
		/// </summary>
		private Arguments arguments;
		
		public Converter(Arguments arguments) {
			this.arguments = arguments;
		}
		
		/// <summary>
		/// Each parameterless method simply forwards the file names from the stored Arguments to
		/// its two-argument overload.
		/// </summary>
		public bool XamlToBitmap() {
			return XamlToBitmap(arguments.SourceFilename, arguments.DestinationFilename);
		}
		
		public bool XamlToJpeg() {
			return XamlToJpeg(arguments.SourceFilename, arguments.DestinationFilename);
		}
		
		public bool XamlToGif() {
			return XamlToGif(arguments.SourceFilename, arguments.DestinationFilename);
		}
		
		public bool XamlToPng() {
			return XamlToPng(arguments.SourceFilename, arguments.DestinationFilename);
		}
		
		public bool XamlToTiff() {
			return XamlToTiff(arguments.SourceFilename, arguments.DestinationFilename);
		}
		
		public bool XamlToWmp() {
			return XamlToWmp(arguments.SourceFilename, arguments.DestinationFilename);
		}

		/// <summary>
		/// The input is loaded with XamlReader and sized from -width/-height or the Canvas, then
		/// rendered into a RenderTargetBitmap at the given dpi, encoded as BMP and saved. It
		/// returns true only if the destination file exists afterwards; earlier failures throw
		/// instead of returning false.
		/// </summary>
		public bool XamlToBitmap(string sourceFilename, string destinationFilename) {
			bool success = false;
			using (XmlTextReader xmlreader = new XmlTextReader(sourceFilename)) {
				// With a null resolver the reader does not fetch external resources referenced by
				// the XML, such as a DTD.
				xmlreader.XmlResolver = null;
				// Load Xaml
				Canvas xamlsource = (Canvas)XamlReader.Load(xmlreader);
				if (arguments.Verbose) {
					Console.WriteLine("Xaml loaded: " + sourceFilename);
				}
				
				// Dimensions
				int width = (arguments.Width.HasValue ? arguments.Width.Value : (int)(xamlsource.Width));
				int height = (arguments.Height.HasValue ? arguments.Height.Value : (int)(xamlsource.Height));
				// Rendering uses layout results, so the canvas is arranged at the final size
				// first; this must stay before bitmap.Render.
				xamlsource.Arrange(new System.Windows.Rect(0, 0, width, height));
				if (arguments.Verbose) {
					Console.WriteLine(String.Format("Dimensions: {0}x{1}", width, height));
				}

				// Render to Bitmap
				RenderTargetBitmap bitmap = new RenderTargetBitmap(width, height, arguments.Dpi, arguments.Dpi, PixelFormats.Default);
				bitmap.Render(xamlsource);
				if (arguments.Verbose) {
					Console.WriteLine("Rendered to bitmap.");
				}
				
				// Encode to BMP
				BmpBitmapEncoder encoder = new BmpBitmapEncoder();
				// The rendered bitmap becomes the single frame that the encoder writes.
				encoder.Frames.Add(BitmapFrame.Create(bitmap));
				if (arguments.Verbose) {
					Console.WriteLine("Encoded to bmp.");
				}
				
				// Save to File
				using (System.IO.FileStream fs = new System.IO.FileStream(destinationFilename, System.IO.FileMode.Create)) {
					encoder.Save(fs);
					if (arguments.Verbose) {
						Console.WriteLine("File saved: " + destinationFilename);
					}
				}
				
				// Check if file exists
				if (System.IO.File.Exists(destinationFilename)) {
					success = true;
				}
			}
			// This forces a full collection and waits for finalizers after the reader is closed.
			// It runs only on a normal return, not when an exception escapes.
			GC.Collect();
			GC.WaitForPendingFinalizers();
			return success;
		}

		/// <summary>
		/// This follows the same steps as XamlToBitmap; only the encoder differs.
		/// </summary>
		public bool XamlToJpeg(string sourceFilename, string destinationFilename) {
			bool success = false;
			using (XmlTextReader xmlreader = new XmlTextReader(sourceFilename)) {
				xmlreader.XmlResolver = null;
				// Load Xaml
				Canvas xamlsource = (Canvas)XamlReader.Load(xmlreader);
				if (arguments.Verbose) {
					Console.WriteLine("Xaml loaded: " + sourceFilename);
				}
				
				// Dimensions
				int width = (arguments.Width.HasValue ? arguments.Width.Value : (int)(xamlsource.Width));
				int height = (arguments.Height.HasValue ? arguments.Height.Value : (int)(xamlsource.Height));
				xamlsource.Arrange(new System.Windows.Rect(0, 0, width, height));
				if (arguments.Verbose) {
					Console.WriteLine(String.Format("Dimensions: {0}x{1}", width, height));
				}

				// Render to Bitmap
				RenderTargetBitmap bitmap = new RenderTargetBitmap(width, height, arguments.Dpi, arguments.Dpi, PixelFormats.Default);
				bitmap.Render(xamlsource);
				if (arguments.Verbose) {
					Console.WriteLine("Rendered to bitmap.");
				}
				
				// Encode to JPEG
				JpegBitmapEncoder encoder = new JpegBitmapEncoder();
				encoder.Frames.Add(BitmapFrame.Create(bitmap));
				if (arguments.Verbose) {
					Console.WriteLine("Encoded to jpeg.");
				}
				
				// Save to File
				using (System.IO.FileStream fs = new System.IO.FileStream(destinationFilename, System.IO.FileMode.Create)) {
					encoder.Save(fs);
					if (arguments.Verbose) {
						Console.WriteLine("File saved: " + destinationFilename);
					}
				}
				
				// Check if file exists
				if (System.IO.File.Exists(destinationFilename)) {
					success = true;
				}
			}
			GC.Collect();
			GC.WaitForPendingFinalizers();
			return success;
		}

		/// <summary>
		/// This follows the same steps as XamlToBitmap, with a GIF encoder.
		/// </summary>
		public bool XamlToGif(string sourceFilename, string destinationFilename) {
			bool success = false;
			using (XmlTextReader xmlreader = new XmlTextReader(sourceFilename)) {
				xmlreader.XmlResolver = null;
				// Load Xaml
				Canvas xamlsource = (Canvas)XamlReader.Load(xmlreader);
				if (arguments.Verbose) {
					Console.WriteLine("Xaml loaded: " + sourceFilename);
				}
				
				// Dimensions
				int width = (arguments.Width.HasValue ? arguments.Width.Value : (int)(xamlsource.Width));
				int height = (arguments.Height.HasValue ? arguments.Height.Value : (int)(xamlsource.Height));
				xamlsource.Arrange(new System.Windows.Rect(0, 0, width, height));
				if (arguments.Verbose) {
					Console.WriteLine(String.Format("Dimensions: {0}x{1}", width, height));
				}

				// Render to Bitmap
				RenderTargetBitmap bitmap = new RenderTargetBitmap(width, height, arguments.Dpi, arguments.Dpi, PixelFormats.Default);
				bitmap.Render(xamlsource);
				if (arguments.Verbose) {
					Console.WriteLine("Rendered to bitmap.");
				}
				
				// Encode to GIF
				GifBitmapEncoder encoder = new GifBitmapEncoder();
				encoder.Frames.Add(BitmapFrame.Create(bitmap));
				if (arguments.Verbose) {
					Console.WriteLine("Encoded to gif.");
				}
				
				// Save to File
				using (System.IO.FileStream fs = new System.IO.FileStream(destinationFilename, System.IO.FileMode.Create)) {
					encoder.Save(fs);
					if (arguments.Verbose) {
						Console.WriteLine("File saved: " + destinationFilename);
					}
				}
				
				// Check if file exists
				if (System.IO.File.Exists(destinationFilename)) {
					success = true;
				}
			}
			GC.Collect();
			GC.WaitForPendingFinalizers();
			return success;
		}

		/// <summary>
		/// This follows the same steps as XamlToBitmap, with a lossless PNG encoder.
		/// </summary>
		public bool XamlToPng(string sourceFilename, string destinationFilename) {
			bool success = false;
			using (XmlTextReader xmlreader = new XmlTextReader(sourceFilename)) {
				xmlreader.XmlResolver = null;
				// Load Xaml
				Canvas xamlsource = (Canvas)XamlReader.Load(xmlreader);
				if (arguments.Verbose) {
					Console.WriteLine("Xaml loaded: " + sourceFilename);
				}
				
				// Dimensions
				int width = (arguments.Width.HasValue ? arguments.Width.Value : (int)(xamlsource.Width));
				int height = (arguments.Height.HasValue ? arguments.Height.Value : (int)(xamlsource.Height));
				xamlsource.Arrange(new System.Windows.Rect(0, 0, width, height));
				if (arguments.Verbose) {
					Console.WriteLine(String.Format("Dimensions: {0}x{1}", width, height));
				}

				// Render to Bitmap
				RenderTargetBitmap bitmap = new RenderTargetBitmap(width, height, arguments.Dpi, arguments.Dpi, PixelFormats.Default);
				bitmap.Render(xamlsource);
				if (arguments.Verbose) {
					Console.WriteLine("Rendered to bitmap.");
				}
				
				// Encode to PNG
				PngBitmapEncoder encoder = new PngBitmapEncoder();
				encoder.Frames.Add(BitmapFrame.Create(bitmap));
				if (arguments.Verbose) {
					Console.WriteLine("Encoded to png.");
				}
				
				// Save to File
				using (System.IO.FileStream fs = new System.IO.FileStream(destinationFilename, System.IO.FileMode.Create)) {
					encoder.Save(fs);
					if (arguments.Verbose) {
						Console.WriteLine("File saved: " + destinationFilename);
					}
				}
				
				// Check if file exists
				if (System.IO.File.Exists(destinationFilename)) {
					success = true;
				}
			}
			GC.Collect();
			GC.WaitForPendingFinalizers();
			return success;
		}

		/// <summary>
		/// This follows the same steps as XamlToBitmap, with a TIFF encoder; a derived destination
		/// name for this format ends in ".tif".
		/// </summary>
		public bool XamlToTiff(string sourceFilename, string destinationFilename) {
			bool success = false;
			using (XmlTextReader xmlreader = new XmlTextReader(sourceFilename)) {
				xmlreader.XmlResolver = null;
				// Load Xaml
				Canvas xamlsource = (Canvas)XamlReader.Load(xmlreader);
				if (arguments.Verbose) {
					Console.WriteLine("Xaml loaded: " + sourceFilename);
				}
				
				// Dimensions
				int width = (arguments.Width.HasValue ? arguments.Width.Value : (int)(xamlsource.Width));
				int height = (arguments.Height.HasValue ? arguments.Height.Value : (int)(xamlsource.Height));
				xamlsource.Arrange(new System.Windows.Rect(0, 0, width, height));
				if (arguments.Verbose) {
					Console.WriteLine(String.Format("Dimensions: {0}x{1}", width, height));
				}

				// Render to Bitmap
				RenderTargetBitmap bitmap = new RenderTargetBitmap(width, height, arguments.Dpi, arguments.Dpi, PixelFormats.Default);
				bitmap.Render(xamlsource);
				if (arguments.Verbose) {
					Console.WriteLine("Rendered to bitmap.");
				}
				
				// Encode to TIFF
				TiffBitmapEncoder encoder = new TiffBitmapEncoder();
				encoder.Frames.Add(BitmapFrame.Create(bitmap));
				if (arguments.Verbose) {
					Console.WriteLine("Encoded to tiff.");
				}
				
				// Save to File
				using (System.IO.FileStream fs = new System.IO.FileStream(destinationFilename, System.IO.FileMode.Create)) {
					encoder.Save(fs);
					if (arguments.Verbose) {
						Console.WriteLine("File saved: " + destinationFilename);
					}
				}
				
				// Check if file exists
				if (System.IO.File.Exists(destinationFilename)) {
					success = true;
				}
			}
			GC.Collect();
			GC.WaitForPendingFinalizers();
			return success;
		}

		/// <summary>
		/// This follows the same steps as XamlToBitmap, with a WMP encoder.
		/// </summary>
		public bool XamlToWmp(string sourceFilename, string destinationFilename) {
			bool success = false;
			using (XmlTextReader xmlreader = new XmlTextReader(sourceFilename)) {
				xmlreader.XmlResolver = null;
				// Load Xaml
				Canvas xamlsource = (Canvas)XamlReader.Load(xmlreader);
				if (arguments.Verbose) {
					Console.WriteLine("Xaml loaded: " + sourceFilename);
				}
				
				// Dimensions
				int width = (arguments.Width.HasValue ? arguments.Width.Value : (int)(xamlsource.Width));
				int height = (arguments.Height.HasValue ? arguments.Height.Value : (int)(xamlsource.Height));
				xamlsource.Arrange(new System.Windows.Rect(0, 0, width, height));
				if (arguments.Verbose) {
					Console.WriteLine(String.Format("Dimensions: {0}x{1}", width, height));
				}

				// Render to Bitmap
				RenderTargetBitmap bitmap = new RenderTargetBitmap(width, height, arguments.Dpi, arguments.Dpi, PixelFormats.Default);
				bitmap.Render(xamlsource);
				if (arguments.Verbose) {
					Console.WriteLine("Rendered to bitmap.");
				}
				
				// Encode to WMP
				WmpBitmapEncoder encoder = new WmpBitmapEncoder();
				encoder.Frames.Add(BitmapFrame.Create(bitmap));
				if (arguments.Verbose) {
					Console.WriteLine("Encoded to wmp.");
				}
				
				// Save to File
				using (System.IO.FileStream fs = new System.IO.FileStream(destinationFilename, System.IO.FileMode.Create)) {
					encoder.Save(fs);
					if (arguments.Verbose) {
						Console.WriteLine("File saved: " + destinationFilename);
					}
				}
				
				// Check if file exists
				if (System.IO.File.Exists(destinationFilename)) {
					success = true;
				}
			}
			GC.Collect();
			GC.WaitForPendingFinalizers();
			return success;
		}
	}
	
	/// <summary>
	/// This is a plain holder of public fields, filled by parseArguments and read by Main and
	/// Converter. Nothing here validates the values.
	/// </summary>
	public class Arguments {
		
		// Return Help
		public bool Help = false;
		
		// Return Error
		public bool Error = false;
		
		// Return Verbose
		public bool Verbose = false;
		
		// Required Arguments
		public string SourceFilename;
		/// <summary>
		/// This is either the second bare argument or, when only a source was given, the source
		/// path with the format's extension.
		/// </summary>
		public string DestinationFilename;
		
		// Optional Arguments
		public int Dpi = 96;
		/// <summary>
		/// Null means use the Canvas's Width property from the XAML; the same rule applies to
		/// Height for the Canvas's Height.
		/// </summary>
		public int? Width = null;
		public int? Height = null;
		/// <summary>
		/// With no -format flag the output is BMP, and a derived destination name ends in ".bmp".
		/// </summary>
		public Formats Format = Formats.Bitmap;
	}
	
	/// <summary>
	/// Values start at 1, so the zero value default(Formats) matches none of the cases in Main's
	/// switch.
	/// </summary>
	public enum Formats {
		Bitmap = 1,
		Jpeg = 2,
		Gif = 3,
		Png = 4,
		Tiff = 5,
		Wmp = 6
	}
}
