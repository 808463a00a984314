/*
 * Builds a zip archive from one or more files or folders with Ionic.Zip. Main runs three steps in
 * order: ParseCmdLine fills the instance fields, Prepare deletes any existing output file, and
 * Process adds each input and saves. Prepare and Process depend on the fields that parsing fills.
 * The exit code is -1 for bad arguments, -2 when the old archive can't be deleted, -3 when the
 * archive step fails, and 0 otherwise. Every message goes through ShowMessage, which appends to
 * the log file when one is set and uses the console otherwise.
 */
using System;
using System.Collections;
using System.Globalization;
using Ionic.Zip;
using System.IO;

namespace BrariVan.Tool.CompressionTool
{
    class CompressionTool
    {
        /// <summary>
        /// Printed by Main whenever argument parsing fails.
        /// </summary>
        const string UsageString =
            "\n" +
            "USAGE:\n" +
            "/input:<name> [/input:<name> ...] /zip:<zipfilename> [/path:<archivepath>] [/log:<logfilename>]\n" +
            "where:\n" +
            "\tname -- name of the input file or folder: 1 or more\n" +
            "\tzipfilename -- name of the result zip file\n" +
            "\tarchivepath -- directory path to use inside of the archive\n" +
            "\tlogfilename -- optional log file to use. If log file is not specified, the tool will log to console.\n" +
            "NOTE: If the output file already exists it will be replaced\n" +
            "EXAMPLE:\n" +
            "\tCompressionTool /input:myfile.exe /input:c:\\temp /zip:output.zip /path:mypath /log:zip.log\n";

        /// <summary>
        /// Each {0} in these formats is filled with the parameter name, such as "/zip".
        /// </summary>
        const string MissingValueMsg = "Value of parameter {0} is missing.";
        const string BadParamNameMsg = "Parameter '{0}' was not recognized and will be ignored. Please check the spelling.";
        const string MissingRequiredParamMsg = "Parameter {0} is missing.";
        const string ErrorPrefix = "ERROR: ";
        const string MissingInputMsg = "Input file/folder is not specified";                                                      
        /// <summary>
        /// Names are compared exactly and case-sensitively against the text before the first colon,
        /// so "/Input" falls to the unrecognized branch.
        /// </summary>
        const string InputParam = "/input";
        const string ZipParam = "/zip";
        const string LogParam = "/log";
        const string PathParam = "/path";

        

        /// <summary>
        /// Holds one string per /input, in command-line order; duplicates are kept.
        /// </summary>
        ArrayList _inputItems;
        string _zipFileName;
        string _logFileName;
        /// <summary>
        /// Stays null when /path is absent and is passed to AddItem as it is.
        /// </summary>
        string _archivePath;

        static int Main(string[] args)
        {
            CompressionTool tool = new CompressionTool();
                        
            if (!tool.ParseCmdLine(args))
            {
                tool.ShowMessage(UsageString);
                return -1;
            }

            if (!tool.Prepare())
                return -2;

            return tool.Process();
        }

        bool Prepare()
        {
            try
            {
                // Delete existing output, if any
                // We would need much more logic if we needed to handle adding to the existing zip
                if (File.Exists(_zipFileName))
                    File.Delete(_zipFileName);                
                return true;
            }
            catch(Exception exc)
            {
                ShowMessage("Exception '{0}' caught when deleting existing archive {1}. Exiting...",
                            exc.Message, _zipFileName);
                return false;
            }
        }

        int Process()
        {
            try
            {
                // Nothing reaches disk until Save, so the archive only exists if all steps up to
                // Save succeed.
                using (ZipFile zip = new ZipFile(_zipFileName))
                {
                    foreach (string item in _inputItems)
                    {
                        try
                        {
                            // endLine false leaves the line open so "done" follows on the same
                            // line, in the log as well, since no newline is appended there.
                            ShowMessage(string.Format("Adding '{0}'... ", item), false);
                            // A failure here is caught just below, so only this item is skipped
                            // and the remaining inputs are still added.
                            zip.AddItem(item, _archivePath);
                            ShowMessage("done");
                        }
                        catch (Exception exc)
                        {
                            ShowMessage("Exception '{0}' caught when adding {1}. The item will be ignored.",
                                exc.Message, item);
                        }
                    }

                    // Actually serialize to disk
                    zip.Save();
                    // Reached only if Save returned; an exception from Save goes to the outer
                    // catch and yields -3.
                    ShowMessage("Finished.");
                    return 0;
                }
            }
            catch (Exception exc)
            {
                ShowMessage("Exception '{0}' caught when working on archive {1}. Exiting...",
                                exc.Message, _zipFileName);
                return -3;
            }
        }

        public CompressionTool()
        {
            _inputItems = new ArrayList();
        }

        bool ParseCmdLine(string[] args)
        {
            // Arguments that don't start with "/" are ignored without any message.
            foreach(string item in args)
            {
                // Take only params - for invalid one, continue
                if (item.StartsWith("/"))
                {
                    // Splitting into at most two parts keeps later colons in the value:
                    // "/input:c:\temp" gives ["/input", "c:\temp"], while "/zip" alone gives a
                    // single element.
                    string[] data = item.Split(new char[] { ':' }, 2);

                    // The first parameter with a missing value stops parsing and fails the whole
                    // command line.
                    if (!ProcessParam(data))
                        return false;
                }
            }

            // Check for presence of required parameters
            if (_inputItems.Count == 0)
            {
                ShowError(MissingInputMsg);
                return false;
            }

            if (string.IsNullOrEmpty(_zipFileName))
            {
                ReportMissingParam(ZipParam);
                return false;                
            }

            return true;
        }

        bool ProcessParam(string[] data)
        {
            // Skip empty ones
            if (data == null || data.Length == 0 || string.IsNullOrEmpty(data[0]))
                return true;
            
            // Repeating /zip, /path or /log overwrites the earlier value, so the last one wins.
            switch(data[0])
            {
                case InputParam:
                    if (!CheckParamValue(data))
                        return false;
                    _inputItems.Add(data[1]);
                    break;
                case ZipParam:
                    if (!CheckParamValue(data))
                        return false;
                    _zipFileName = data[1];
                    break;
                case PathParam:
                    if (!CheckParamValue(data))
                        return false;
                    _archivePath = data[1];
                    break;
                case LogParam:
                    if (!CheckParamValue(data))
                        return false;
                    _logFileName = data[1];
                    break;
                default:
                    // An unknown name only produces a warning; falling through to return true lets
                    // parsing continue.
                    ShowMessage(BadParamNameMsg, data[0]);
                    break;
            }
                   
            return true;
        }

        bool CheckParamValue(string[] data)
        {
            // The length check catches "/zip" with no colon, and the empty check catches "/zip:".
            if (data.Length < 2 || string.IsNullOrEmpty(data[1]))
            {
                // If /log appears later on the command line, _logFileName is not set yet, so this
                // error goes to the console.
                ShowError(string.Format(CultureInfo.CurrentCulture, MissingValueMsg, data[0]));
                return false;   
            }

            return true;
        }

        void ReportMissingParam(string paramName)
        {
            ShowError(string.Format(CultureInfo.CurrentCulture, MissingRequiredParamMsg, paramName));
        }

        void ShowError(string msg)
        {
            ShowMessage(ErrorPrefix + msg);
        }

        void ShowMessage(string msg)
        {
            ShowMessage(msg, true);
        }

        void ShowMessage(string msg, bool endLine)
        {
            // Tracks whether the log write succeeded; the console is used only when it did not.
            bool logged = false;

            // Log it, if we have the log file
            if (!string.IsNullOrEmpty(_logFileName))
            {
                try
                {
                    // The newline is added only for the file, because the console path uses
                    // WriteLine instead.
                    if (endLine)
                        msg += "\r\n";
                    
                    File.AppendAllText(_logFileName, msg);
                    logged = true;
                }
                catch(Exception exc)
                {
                    Console.WriteLine("Exception {0} caught when trying to write to log file {1}", exc.Message,
                        _logFileName);
                    // Clearing the name sends this and every later message to the console, rather
                    // than failing on the file each time.
                    _logFileName = null;
                }
            }

            if (!logged)
            {
                if (endLine)
                    Console.WriteLine(msg);
                else
                    Console.Write(msg);
            }
        }

        /// <summary>
        /// A call passing a single bool binds to the endLine overload instead, so only other
        /// arguments are formatted here.
        /// </summary>
        void ShowMessage(string fmt, params object[] args)
        {
            ShowMessage(string.Format(CultureInfo.CurrentCulture, fmt, args), true);
        }
    }
}
