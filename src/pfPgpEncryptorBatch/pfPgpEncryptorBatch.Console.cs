/*
 * Runs one PGP encryption or decryption request from the command line in batch mode. Main builds
 * the log file path, points ConsoleMessages at it, and passes the single argument, a request file
 * path, to RunBatch. RunBatch loads the request through PFAppProcessor and dispatches to Encrypt
 * or Decrypt. Both methods share the static _msg builder and reset its Length to 0 before
 * composing each message. An exception caught in either method yields exit code 1, and Main waits
 * for Enter before setting the process exit code.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;


using AppGlobals;
using pfPgpEncryptorObjects;

namespace pfPgpEncryptorBatch
{
    class Program
    {
        /// <summary>
        /// Shared by Main and RunBatch; clearing Length before each use keeps text from a previous
        /// message from leaking into the next.
        /// </summary>
        private static System.Text.StringBuilder _msg = new StringBuilder();
        private static int _exitCode = 0;
        private static string _mydocumentsFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        /// <summary>
        /// Default folder for the log file when the configured value is only a file name.
        /// </summary>
        private static string _messageLogFolder = _mydocumentsFolder + @"\PFApps\pfPgpEncryptor\Logs\";
        /// <summary>
        /// Reads the "ApplicationLogFileName" setting and falls back to "pfPgpEncryptorBatch.log"
        /// when it is absent.
        /// </summary>
        private static string _messageLogFile = AppConfig.GetStringValueFromConfigFile("ApplicationLogFileName", "pfPgpEncryptorBatch.log");
        private static bool _saveErrorMessagesToAppLog = true;

        static void Main(string[] args)
        {
            try
            {

                // complete file pathname?
                if (Path.GetDirectoryName(_messageLogFile).Length == 0)
                {
                    // A bare name such as pfPgpEncryptorBatch.log has an empty directory part, so
                    // it is placed under _messageLogFolder; a value that already has a directory
                    // is kept unchanged.
                    _messageLogFile = Path.Combine(_messageLogFolder, _messageLogFile);
                }
                // Only _messageLogFolder is created here, even when the configured log path names
                // a different directory.
                if (!Directory.Exists(_messageLogFolder))
                {
                    Directory.CreateDirectory(_messageLogFolder);
                }
                // Set before any message is displayed, so messages saved to the application log go
                // to this file.
                ConsoleMessages.AppLogFilename = _messageLogFile;
                // Exactly one argument, the request file path, is accepted; zero or two arguments
                // set exit code 1 without running anything.
                if (args.Length == 1)
                {
                    _exitCode = RunBatch(args[0]);
                }
                else
                {
                    _exitCode = 1;
                    _msg.Length = 0;
                    _msg.Append("Invalid number of parameters specified on command line: ");
                    _msg.Append(args.Length.ToString());
                    ConsoleMessages.DisplayErrorMessage(_msg.ToString(), _saveErrorMessagesToAppLog);
                }
            }
            catch (Exception ex)
            {
                _exitCode = 1;
                _msg.Length = 0;
                _msg.Append(ConsoleMessages.FormatErrorMessage(ex));
                // The formatted error goes to the console directly and again through
                // DisplayErrorMessage, which also saves it to the log.
                System.Console.WriteLine(_msg.ToString());
                ConsoleMessages.DisplayErrorMessage(_msg.ToString(), _saveErrorMessagesToAppLog);
            }
            finally
            {
                _msg.Length = 0;
                _msg.Append("Exit code is ");
                _msg.Append(_exitCode.ToString());
                System.Console.WriteLine(_msg.ToString());
            }
            // Blocks until Enter is pressed, so an unattended run waits here.
            System.Console.WriteLine("Press Enter Key to exit the program:");
            System.Console.ReadLine();
            // The exit code is applied only after the key press.
            Environment.ExitCode = _exitCode;
        }

        /// <summary>
        /// Returns 0 unless an exception is caught, in which case it returns 1.
        /// </summary>
        private static int RunBatch(string requestFile)
        {
            int _retVal = 0;
            pfPgpEncryptorObjects.PFAppProcessor _appProcessor = new PFAppProcessor();
            pfPgpEncryptorRequest _request = null;
            bool _aborted = false;
            bool _requestLoaded = false;

            try
            {
                _msg.Length = 0;
                _msg.Append("pfPgpEncryptorBatch started ...");
                System.Console.WriteLine(_msg.ToString());
                _appProcessor.BatchMode = true;
                // Fills _request through the ref parameter; a false result is turned into an
                // exception so the catch below sets _retVal to 1.
                _requestLoaded = _appProcessor.LoadEncryptionRequestFromFile(requestFile, ref _request);
                if (!_requestLoaded)
                {
                    _msg.Length = 0;
                    _msg.Append("Unable to load request definition from ");
                    _msg.Append(requestFile);
                    _msg.Append(".");
                    ConsoleMessages.DisplayErrorMessage(_msg.ToString());
                    throw new System.SystemException(_msg.ToString());
                }
                // Requests whose ObjectType is String are rejected by throwing, giving a return
                // value of 1.
                if (_request.ObjectType == pfPgpEncryptorObjectType.String)
                {
                    _msg.Length = 0;
                    _msg.Append("Batch mode only works with files. This request is requesting ");
                    _msg.Append(_request.OperationType);
                    _msg.Append(" on a string.");
                    ConsoleMessages.DisplayErrorMessage(_msg.ToString());
                    throw new System.SystemException(_msg.ToString());
                }
                if (_request.OperationType == pfPgpEncryptorOperationType.Encryption)
                {
                    _appProcessor.Encrypt(_request, ref _aborted);
                }
                else if (_request.OperationType == pfPgpEncryptorOperationType.Decryption)
                {
                    _appProcessor.Decrypt(_request, ref _aborted);
                }
                else
                {
                    // This branch displays the error but does not throw, so _retVal stays 0.
                    _msg.Length = 0;
                    _msg.Append("Invalid OperationType: ");
                    _msg.Append(((pfPgpEncryptorOperationType)_request.OperationType).ToString());
                    ConsoleMessages.DisplayErrorMessage(_msg.ToString());
                }
            }
            catch (Exception ex)
            {
                _retVal = 1;
                _msg.Length = 0;
                _msg.Append(AppMessages.FormatErrorMessage(ex));
                ConsoleMessages.DisplayErrorMessage(_msg.ToString(), _saveErrorMessagesToAppLog);
            }
            finally
            {
                _msg.Length = 0;
                // _request is still null when loading threw before assignment, so the message then
                // starts with "Request", as in "Request failed."
                _msg.Append(_request != null ? _request.OperationType.ToString() : "Request");
                if (_retVal == 0)
                {
                    _msg.Append(" succeeded. ");
                    _msg.Append(System.Environment.NewLine);
                    // Any operation other than Encryption is reported with the decryption labels.
                    if (_request.OperationType == pfPgpEncryptorOperationType.Encryption)
                    {
                        _msg.Append("File to Encrypt: ");
                        _msg.Append(_request.SourceObject);
                        _msg.Append(System.Environment.NewLine);
                        _msg.Append("Encrypted File:  ");
                        _msg.Append(_request.DestinationObject);
                    }
                    else
                    {
                        _msg.Append("Encrypted File:  ");
                        _msg.Append(_request.SourceObject);
                        _msg.Append(System.Environment.NewLine);
                        _msg.Append("Decrypted File:  ");
                        _msg.Append(_request.DestinationObject);
                    }
                    // The success message is saved to the log under the same flag used for error
                    // messages.
                    ConsoleMessages.DisplayInfoMessage(_msg.ToString(), _saveErrorMessagesToAppLog);
                }
                else
                {
                    _msg.Append(" failed. ");
                    ConsoleMessages.DisplayErrorMessage(_msg.ToString(), _saveErrorMessagesToAppLog);
                }
                _msg.Length = 0;
                _msg.Append("... pfPgpEncryptorBatch finished.");
                System.Console.WriteLine(_msg.ToString());
            }

            return _retVal;

        }
    }
}
