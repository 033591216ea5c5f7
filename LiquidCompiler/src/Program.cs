using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

using LiquidCompiler.Echoes;

namespace LiquidCompiler {
    public class Program {
        public const string TITLE = "BrivoZo 3";

        private static string assetsPath = AppDomain.CurrentDomain.BaseDirectory + @"Assets\";
        private static string liquidPath;
        private static string liquidTempPath;
        private static string liquidUserPath;

        public static string AssetsPath    => assetsPath;
        public static string LiquidPath    => liquidPath;
        public static string LiquidTempPath => liquidTempPath;
        public static string LiquidUserPath => liquidUserPath;

        // --- Methods ---

        // compile a single Liquid text file
        public static CompilerResults Compile(string fileName, bool debugMode = true, bool showSuccess = true, bool showErrors = true) {
            // The three folders are checked in order under the user's Documents folder; the first
            // missing one shows an error and returns null. The static paths are reset on every
            // call.
            string documentsPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\";

            // check for the base path of the IDE
            liquidPath = documentsPath + @"Liquid\Studio 3\";
            if(!Directory.Exists(liquidPath)) {
                show("Unable to find the " + liquidPath + " folder", MessageBoxIcon.Error);
                return null;
            }

            // check for the Temp directory
            liquidTempPath = liquidPath + @"Temp\";
            if(!Directory.Exists(liquidTempPath)) {
                show("Unable to find the " + liquidTempPath + " folder", MessageBoxIcon.Error);
                return null;
            }

            // check for the User directory
            liquidUserPath = liquidPath + @"User\";
            if(!Directory.Exists(liquidUserPath)) {
                show("Unable to find the " + liquidUserPath + " folder", MessageBoxIcon.Error);
                return null;
            }

            // Microcode.txt is reloaded on every compile, and the compiler and disassembler share
            // this one table. A missing Assets file or a listing that fails is a failed result.
            CompilerResults result;
            try {
                // A bare or relative name is made absolute first, so the output and listing paths
                // taken from its folder are never empty.
                fileName = Path.GetFullPath(fileName);

                var microcode = new Microcode();

                var echo = new Compiler(microcode);
                var scribe = new Disassembler(microcode);

                result = echo.Compile(fileName, debugMode);

                if(result.Success) {
                    string filePath = Path.GetDirectoryName(fileName);

                    string outputFileName = Path.GetFileNameWithoutExtension(fileName);

                    // The extension follows the compiled process class: libraries get .ldu, widgets
                    // .ldw, and everything else .ldx.
                    switch(echo.ProcessClass) {
                        case LiquidClass.Library:
                            outputFileName += ".ldu";
                            break;
                        case LiquidClass.Widget:
                            outputFileName += ".ldw";
                            break;
                        default:
                            outputFileName += ".ldx";
                            break;
                    }

                    // Disassembles the output found beside the source file and writes the listing to
                    // Temp\Disassembler.txt.
                    scribe.Disassemble(filePath, outputFileName, liquidTempPath + "Disassembler.txt");
                }
            } catch(Exception exception) {
                result = new CompilerResults { Success = false, InputFile = Path.GetFileName(fileName), ExceptionMessage = exception.Message, Exception = exception.ToString() };
            }

            if(result.Success) {
                string outputFileName = result.OutputFile;

                if(showSuccess) {
                    show(string.Format("Compiled file {0} at {1:HH:mm:ss} on {2:MM/dd/yyyy}", outputFileName, DateTime.Now, DateTime.Now), MessageBoxIcon.None);
                }
            } else {
                if(showErrors) {
                    show(string.Format("Error in file {0} at line {1}:\n\n{2}", result.TokenFileName, result.TokenLineNumber, result.ExceptionMessage), MessageBoxIcon.Error);
                }
            }

            return result;
        }

        // compile 1 or more Liquid text file(s), specified with wildcards
        public static void CompileFiles(string argument, SearchOption searchOption = SearchOption.TopDirectoryOnly, bool debugMode = true) {
            // Only the file-name part may hold wildcards, and the argument needs a directory part.
            // With none, GetDirectoryName gives an empty string and GetFiles throws.
            string filePath = Path.GetDirectoryName(argument);
            string fileName = Path.GetFileName(argument);

            var fileNames = Directory.GetFiles(filePath, fileName, searchOption);

            foreach(string file in fileNames) {
                // Success boxes are suppressed here. The loop stops at the first missing folder or
                // failed compile, so later files are not compiled.
                var result = Compile(file, debugMode, false, true);
                if(result == null || !result.Success) {
                    break;
                }
            } // end for
        }

        // A message box needs a display; without one the text goes to the error stream.
        private static void show(string text, MessageBoxIcon icon) {
            try {
                MessageBox.Show(text, TITLE, MessageBoxButtons.OK, icon);
            } catch(TypeInitializationException) {
                Console.Error.WriteLine(text);
            }
        }

        private static T[] getEnumValues<T>() {
            return Enum.GetValues(typeof(T)).Cast<T>().ToArray();
        }

        public static string GetKeywords() {
            string s = "";

            var keywords = getEnumValues<Keyword>();
            foreach(var keyword in keywords) {
                // Names are lowercased and joined with '|', e.g. members Foo and Bar give
                // "foo|bar".
                s += keyword.ToString().ToLower() + "|";
            }

            s = s.TrimEnd('|');
            return s;
        }

        public static string GetLiquidClasses() {
            string s = "";

            // Values not above zero are left out, and Last (an alias of the last class) once more;
            // names keep their case.
            var liquidClasses = getEnumValues<LiquidClass>().Where(x => x > 0).Distinct();
            foreach(var liquidClass in liquidClasses) {
                s += liquidClass + "|";
            }

            s = s.TrimEnd('|');
            return s;
        }
    } // end Program
} // end namespace
