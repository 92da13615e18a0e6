/*
 * Logs a console user in against a web API and logs client errors to a local file and the same
 * API. Authenticate uses a saved username and token when both exist, otherwise prompts for them,
 * then posts them to account/loginclient and stores the returned token through ClientServices.
 * Failed logins recurse with a message until the attempt limit is reached. While prompting, it
 * updates Program's temporary-region fields (TemporaryTop, TemporaryHeight), so prompts can be
 * cleared after each attempt. ClientErrorLogger flattens exception chains into ErrorData, appends
 * them to errors.json and posts them to logerror, swallowing any failure.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using System.Net;
using CyvaRa;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.Storage.Blob;
using System.IO;
using System.IO.Compression;

namespace fenvelin
{
    public class Authenticator
    {
        /// <summary>
        /// Supplies the HttpClient, the user options holding Username and Token, and
        /// SaveUserSettings, which persists them under _appBasePath.
        /// </summary>
        private readonly ClientServices _services;
        private readonly string _appBasePath;

        public Authenticator(ClientServices services, string appBasePath)
        {
            _services = services;
            _appBasePath = appBasePath;
        }

        /// <summary>
        /// Records the current cursor row as the top of the temporary region before the first
        /// attempt; the finally block clears that region whatever the result, so no prompt lines
        /// stay on screen.
        /// </summary>
        public bool Authenticate()
        {
            try
            {
                Program.TemporaryTop = Console.CursorTop;
                return Authenticate(false, 0, null, null);
            }
            finally
            {
                Program.ClearTemporary();
                Program.TemporaryHeight = 0;
            }
        }

        /// <summary>
        /// Each failed attempt calls this again with count + 1. The first call has count 0, so a
        /// call with count 6 returns false, allowing six attempts in all. The expired-token retry
        /// passes isRetry false and keeps count, so it does not use up an attempt.
        /// </summary>
        private bool Authenticate(bool isRetry, int count, string infoMessage, ConsoleColor? infoColor)
        {
            Program.ClearTemporary();
            Program.TemporaryHeight = 0;

            if (isRetry && count > 5)
            {
                return false;
            }

            if (!string.IsNullOrEmpty(infoMessage))
            {
                // Two lines follow: the message and a blank line.
                Program.TemporaryHeight += 2;

                if (infoColor.HasValue)
                {
                    fenvelin.ConsoleUtil.WriteColoredLine(infoMessage, infoColor.Value);
                }
                else
                {
                    Console.WriteLine(infoMessage);
                }

                Console.WriteLine();
            }

            LoginModel loginInput = new LoginModel();

            // A saved token is used only when both the username and the token are non-empty;
            // otherwise the user is prompted.
            if (!string.IsNullOrEmpty(_services.UserOptions.Value.Username) && !string.IsNullOrEmpty(_services.UserOptions.Value.Token))
            {
                loginInput.Username = _services.UserOptions.Value.Username.ToLowerInvariant();
                loginInput.Password = _services.UserOptions.Value.Token;
                // Marks that Password holds the saved token rather than a typed password; the
                // Forbidden branch below depends on this flag.
                loginInput.IsToken = true;
            }
            else
            {
                Program.TemporaryHeight += 2;

                fenvelin.ConsoleUtil.WriteColoredLine("Please log in to your example-site.example account.", ConsoleColor.Cyan);
                Console.WriteLine();

                KeyValuePair<string, string> login = ReadLogin(isRetry);

                // An empty username or an empty password counts as a failed attempt without
                // contacting the server.
                if (string.IsNullOrEmpty(login.Key) || string.IsNullOrEmpty(login.Value))
                {
                    return Authenticate(true, count + 1, "username and password are required.", ConsoleColor.Red);
                }

                loginInput.Username = login.Key.ToLowerInvariant();
                loginInput.Password = login.Value;
            }

            Program.TemporaryHeight += 2;

            Console.WriteLine("Authenticating...");
            Console.WriteLine();

            string json;

            try
            {
                json = CyvaRa.JsonUtility.SerializeObject(loginInput, false, true, true);

                // Result blocks the calling thread until the response arrives; a network failure
                // throws into the catch below.
                HttpResponseMessage response = _services.HttpWeb.PostAsync(
                    "account/loginclient",
                    new StringContent(json, Encoding.UTF8, "application/json")).Result;

                if (response.StatusCode == HttpStatusCode.Conflict)
                {
                    WritePersistentError("You have entered the wrong username/password too many times. Please wait a few minutes and try again.");

                    return false;
                }
                else if (loginInput.IsToken && response.StatusCode == HttpStatusCode.Forbidden)
                {
                    _services.UserOptions.Value.Username = null;
                    _services.UserOptions.Value.Token = null;
                    _services.SaveUserSettings(_appBasePath, true);

                    return Authenticate(false, count, "Your saved credentials have expired.", null);
                }
                else if (response.StatusCode == HttpStatusCode.InternalServerError)
                {
                    WritePersistentError("There was an unexpected error on the server. Please contact technical support if this problem persists.");

                    return false;
                }

                // The body is parsed before the status check, so a non-success response whose body
                // is not JSON throws and shows the connection error instead.
                json = response.Content.ReadAsStringAsync().Result;
                var login = JObject.Parse(json);

                if (!response.IsSuccessStatusCode)
                {
                    // Uses the server's Message field if it has one, otherwise the generic failure
                    // text.
                    var msg = (string)login["Message"];
                    if (string.IsNullOrEmpty(msg))
                    {
                        msg = "The provided username/password could not be authenticated.";
                    }

                    return Authenticate(true, count + 1, msg, ConsoleColor.Red);
                }

                // Only a successful login overwrites the stored username and token.
                _services.UserOptions.Value.Username = loginInput.Username.ToLowerInvariant();
                _services.UserOptions.Value.Token = (string)login["Token"];
                _services.SaveUserSettings(_appBasePath, true);

                return true;
            }
            catch
            {
                WritePersistentError("There was an error contacting the web server. Please check your connection, and contact technical support if this problem persists.");

                return false;
            }
        }

        /// <summary>
        /// Clears the temporary prompts, then sets TemporaryTop and CursorOffset to the row below
        /// the error, so later clearing leaves the error visible; it also sets ExitOnKeyPress.
        /// </summary>
        private void WritePersistentError(string msg)
        {
            Program.ClearTemporary();

            Program.TemporaryHeight = 0;

            fenvelin.ConsoleUtil.WriteColoredLine(msg, ConsoleColor.Red);
            Console.WriteLine();

            Program.CursorOffset = Program.TemporaryTop = Console.CursorTop;
            Program.ExitOnKeyPress = true;
        }

        /// <summary>
        /// Adds one line each for the username prompt, the password prompt and the trailing blank
        /// line.
        /// </summary>
        private KeyValuePair<string, string> ReadLogin(bool isRetry)
        {
            Program.TemporaryHeight++;

            fenvelin.ConsoleUtil.WriteColored("username: ", ConsoleColor.White);
            string username = Console.ReadLine();

            Program.TemporaryHeight++;

            Console.ForegroundColor = ConsoleColor.White;
            Console.Write("password: ");
            Console.ForegroundColor = ConsoleColor.Gray;
            string password = ReadPassword();

            Program.TemporaryHeight++;

            Console.WriteLine();

            return new KeyValuePair<string, string>(username, password);
        }

        /// <summary>
        /// Keys are read with intercept set to true, so typed characters are not echoed. Enter ends
        /// input. Backspace erases the last asterisk only when the buffer is non-empty. Any other
        /// key prints an asterisk, but only non-control characters are stored.
        /// </summary>
        private string ReadPassword()
        {
            var password = new StringBuilder();

            while (true)
            {
                var info = Console.ReadKey(true);

                if (info.Key == ConsoleKey.Enter)
                {
                    break;
                }

                if (info.Key == ConsoleKey.Backspace)
                {
                    if (password.Length > 0)
                    {
                        // remove one character from the list of password characters
                        Console.Write("\b \b");
                        password.Remove(password.Length - 1, 1);
                    }
                }
                else
                {
                    Console.Write("*");
                    if (!char.IsControl(info.KeyChar))
                    {
                        password.Append(info.KeyChar);
                    }
                }
            }

            Console.WriteLine();

            return password.ToString();
        }

        /// <summary>
        /// Serialized as the JSON body of the login request.
        /// </summary>
        public class LoginModel
        {
            public string Username { get; set; }

            public string Password { get; set; }

            public bool IsToken { get; set; }
        }
    }

    public class ClientErrorLogger : IErrorLogger
    {
        /// <summary>
        /// Caps how many messages are taken from one InnerException chain.
        /// </summary>
        private const int DEPTH_LIMIT = 10;

        private readonly HttpClient _httpWeb;
        private readonly string _logFolder;

        public ClientErrorLogger(HttpClient httpWeb, string logFolder)
        {
            _httpWeb = httpWeb;
            _logFolder = logFolder;
        }

        public Task<List<ErrorData>> GetErrorsAsync(DateTime startDate, DateTime? endDate)
        {
            throw new NotImplementedException();
        }

        public Task<ErrorData> GetErrorAsync(DateTime date, string id)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The file append runs first, so if it throws, the POST is skipped. Every exception is
        /// swallowed, so logging never fails the caller.
        /// </summary>
        public async Task LogErrorAsync(ErrorData error)
        {
            try
            {
                // Adds a comma and CRLF after each entry, so errors.json collects a
                // comma-separated sequence of objects.
                var json = JsonUtility.SerializeObject(error, true, true, true) + ",\r\n";
                File.AppendAllText(Path.Combine(_logFolder, "errors.json"), json);

                json = JsonUtility.SerializeObject(error, false, true, true);
                await _httpWeb.PostAsync(
                    "logerror",
                    new StringContent(json, Encoding.UTF8, "application/json"));
            }
            catch { }
        }

        public async Task<string> LogExceptionAsync(Exception ex)
        {
            List<string> exceptions = new List<string>();

            if (ex != null)
            {
                // For an AggregateException, each inner exception's chain is walked separately and
                // the aggregate's own message is not added. For example, two inner exceptions with
                // chains three deep give six messages.
                if (ex is AggregateException)
                {
                    foreach (Exception innerEx in ((AggregateException)ex).InnerExceptions)
                    {
                        int innerExCount = 0;
                        Exception currentEx = innerEx;
                        while (currentEx != null)
                        {
                            exceptions.Add(currentEx.Message);

                            currentEx = currentEx.InnerException;
                            innerExCount++;
                            if (innerExCount >= DEPTH_LIMIT)
                            {
                                break;
                            }
                        }
                    }
                }
                else
                {
                    int innerExCount = 0;
                    Exception currentEx = ex;
                    // Walks from ex through InnerException, stopping after DEPTH_LIMIT messages;
                    // with 10, a chain of 15 yields only the first 10.
                    while (currentEx != null)
                    {
                        exceptions.Add(currentEx.Message);

                        currentEx = currentEx.InnerException;
                        innerExCount++;
                        if (innerExCount >= DEPTH_LIMIT)
                        {
                            break;
                        }
                    }
                }
            }

            // The messages are joined with CRLF and a space; a null ex gives an empty Message.
            // StackTrace falls back to the direct inner exception's trace when ex has none, as
            // when it was never thrown.
            ErrorData error = new ErrorData()
            {
                Message = string.Join("\r\n ", exceptions),
                Type = ex?.GetType().FullName,
                StackTrace = ex?.StackTrace ?? ex?.InnerException?.StackTrace
            };

            await LogErrorAsync(error);

            // Returns the Id carried by the ErrorData that was logged.
            return error.Id;
        }
    }
}
