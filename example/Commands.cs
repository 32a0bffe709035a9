/*
 * Turns each typed line into a call on the module's method, configuration, download, template and
 * card services, all resolved once from the container. Run splits the line into words, finds the
 * command by its first word, takes a trailing "overwrite" off as a flag and checks the word count.
 * It then runs the command's delegate to completion and prints the result as indented JSON, or
 * prints the error message. Two commands keep state for later ones: detect stores template pairs
 * for download, and import stores pairs for update. Download session events are printed as they
 * are raised, whichever command is running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Autofac;
using Brimerel.Xcalibur.Common.Models.Exceptions;
using Brimerel.Xcalibur.Common.Models.GatesheadConfiguration;
using Brimerel.Xcalibur.Common.Models.GhCard.Events;
using Brimerel.Xcalibur.Common.Models.GhMethodDownload.Events;
using Brimerel.Xcalibur.Common.Models.GhMethodDownload.Model;
using Brimerel.Xcalibur.Service.Module.GatesheadMethod;
using Brimerel.Xcalibur.Service.Module.GatesheadMethod.GhCard;
using Brimerel.Xcalibur.Service.Module.GatesheadMethod.MethodManual;
using Brimerel.Xcalibur.Service.Module.GatesheadMethod.Models;
using Brimerel.Xcalibur.Service.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Brimerel.Xcalibur.Service.Host.Example
{
    /// <summary>
    /// The example's commands: each takes the words after its name and returns what it prints.
    /// </summary>
    internal sealed class Commands
    {
        /// <summary>
        /// Matched exactly, and only as the last word of a line.
        /// </summary>
        private const string OverwriteWord = "overwrite";

        private readonly IInstrumentMethodProvider _instrumentMethodProvider;
        private readonly IMethodConfigurationProvider _methodConfigurationProvider;
        private readonly IMethodDownloadSession _methodDownloadSession;
        private readonly ITemplateMethodManager _templateMethodManager;
        private readonly IMethodManualSession _methodManualSession;
        private readonly IGhCardHistoryManager _cardHistoryManager;
        private readonly ISubjectWrapper<GhCardEventArgsBase> _cardSubject;
        /// <summary>
        /// Pairs handed to download. Detect replaces them only when it finds at least one pair, so
        /// after an empty detect, download still uses the earlier pairs (or an empty dictionary
        /// before any detect).
        /// </summary>
        private Dictionary<string, GhMatchedMethodTemplate> _detectedTemplates = new Dictionary<string, GhMatchedMethodTemplate>();
        /// <summary>
        /// Pairs handed to update. Each import replaces them, even with an empty result.
        /// </summary>
        private Dictionary<string, GhMatchedMethodTemplate> _importedTemplates = new Dictionary<string, GhMatchedMethodTemplate>();
        /// <summary>
        /// Keyed by the command word. Each entry holds the usage text printed on error, the fewest
        /// argument words needed once the overwrite flag is removed, and the delegate that gets
        /// those words and the flag and returns the object to print.
        /// </summary>
        private readonly Dictionary<string, (string Usage, int MinimumWords, Func<string[], bool, Task<object>> Run)> _commands;

        public Commands(IContainer container)
        {
            _instrumentMethodProvider = container.Resolve<IInstrumentMethodProvider>();
            _methodConfigurationProvider = container.Resolve<IMethodConfigurationProvider>();
            _methodDownloadSession = container.Resolve<IMethodDownloadSession>();
            _templateMethodManager = container.Resolve<ITemplateMethodManager>();
            _methodManualSession = container.Resolve<IMethodManualSession>();
            // Resolved now, as the host does at start, so the history sees every card event.
            _cardHistoryManager = container.Resolve<IGhCardHistoryManager>();
            _cardSubject = container.Resolve<ISubjectWrapper<GhCardEventArgsBase>>();
            // Prints each download session event with its type name and JSON when it is raised,
            // not when a command asks.
            container.Resolve<ISubjectWrapper<GhMethodDownloadSessionEventArgsBase>>().Events.Subscribe(
                download => Console.WriteLine($"event: {download.GetType().Name} {JsonConvert.SerializeObject(download)}"));

            // Synchronous service calls are wrapped by Result so that every entry has the same
            // Task<object> signature. Config-save copies unless "nocopy" appears after its two
            // required words. Download and update use the pairs that detect and import stored, so
            // those commands must run first.
            _commands = new Dictionary<string, (string, int, Func<string[], bool, Task<object>>)>
            {
                // Only a second word equal to "text" turns the text option on; any other second
                // word is ignored.
                ["info"] = ("info FILE [text]", 1, (words, _) =>
                    Result(_instrumentMethodProvider.GetMethodFileInfo(words[0], words.Length > 1 && words[1] == "text"))),
                ["split"] = ("split IN DEVICE OUT [DEVICE OUT]... [overwrite]", 3, Split),
                ["combine"] = ("combine OUT IN IN [IN]... [overwrite]", 3, Combine),
                ["crc"] = ("crc FILE", 1, (words, _) => Result(_methodConfigurationProvider.CalculateCrc32(words[0]))),
                ["config-save"] = ("config-save METADATA.json CONFIG [nocopy] [overwrite]", 2, (words, overwrite) =>
                    Result(_methodConfigurationProvider.Save(ReadJson<TemplateMethodMetadata>(words[0]), words[1], !words.Skip(2).Contains("nocopy"), overwrite))),
                ["config-delete"] = ("config-delete NAME CONFIG", 2, (words, _) => Result(_methodConfigurationProvider.Delete(words[0], words[1]))),
                ["options"] = ("options", 0, (_, _) => Result(_methodConfigurationProvider.GetMethodConfigOpts())),
                ["tree"] = ("tree SELECTION.json", 1, (words, _) => Result(_instrumentMethodProvider.GetMethodTree(ReadJson<ModeSelection>(words[0])))),
                ["default"] = ("default SELECTION.json", 1, (words, _) =>
                    Result(_instrumentMethodProvider.GetDefaultMethodForMethodTreeResponse(ReadJson<DefaultMethodSelection>(words[0])))),
                ["validate"] = ("validate FILE...", 1, (words, _) => Result(_instrumentMethodProvider.ValidateDefaultMethod(words))),
                ["detect"] = ("detect", 0, Detect),
                ["download"] = ("download", 0, async (_, _) => await _methodDownloadSession.StartDownloadSession(_detectedTemplates)),
                ["status"] = ("status", 0, async (_, _) => await _methodDownloadSession.GetStatus()),
                ["wait"] = ("wait", 0, Wait),
                ["cancel"] = ("cancel [ID]", 0, async (words, _) =>
                {
                    // With no ID given, null is passed.
                    await _methodDownloadSession.CancelDownloadSession(words.FirstOrDefault());
                    return "cancel requested";
                }),
                ["retry"] = ("retry ID", 1, async (words, _) =>
                {
                    await _methodDownloadSession.RetryDownloadSession(words[0]);
                    return "retry started";
                }),
                ["demo"] = ("demo N", 1, async (words, _) =>
                {
                    // A non-numeric N makes int.Parse throw, and Run prints that as an error.
                    await _methodDownloadSession.SetDemoScenario(int.Parse(words[0]));
                    return "demo " + words[0];
                }),
                ["freespace"] = ("freespace PATH", 1, (words, _) => Result(_templateMethodManager.AvailableFreeSpace(words[0]))),
                ["import"] = ("import ZIP", 1, async (words, _) => _importedTemplates = await _methodManualSession.GetMatchedLatestTemplates(words[0])),
                ["update"] = ("update", 0, async (_, _) =>
                {
                    await _methodManualSession.StartLatestTemplatesUpdate(_importedTemplates);
                    return "templates updated";
                }),
                ["card-insert"] = ("card-insert ID", 1, (words, _) =>
                {
                    // Program registers this subject as a single instance, so any service that
                    // resolved it receives the raised event; the history command then shows what
                    // the history manager recorded.
                    _cardSubject.RaiseEvent(new GhCardInsertedEventArgs(words[0]));
                    return Result("card inserted");
                }),
                ["card-fail"] = ("card-fail ID MSERRORID", 2, (words, _) =>
                {
                    // The status carries only the MS error id from the second word; its other
                    // fields keep their defaults.
                    _cardSubject.RaiseEvent(new GhCardFailureEventArgs(words[0], new GhCardStatus { MsErrorId = words[1] }));
                    return Result("card failure raised");
                }),
                ["history"] = ("history", 0, (_, _) => Result(_cardHistoryManager.GetCardInsertedHistory())),
            };
        }

        /// <summary>
        /// Runs one command line and prints its result, its usage or the list of commands.
        /// </summary>
        public void Run(string line)
        {
            var words = SplitWords(line);
            // A blank or whitespace-only line gives no words and prints nothing.
            if (words.Count == 0)
            {
                return;
            }

            // An unknown command word prints the usage line of every command.
            if (!_commands.TryGetValue(words[0], out var command))
            {
                Console.WriteLine("commands:");
                foreach (var known in _commands.Values)
                {
                    Console.WriteLine("  " + known.Usage);
                }

                return;
            }

            // For example, "split a.meth DevA b.meth overwrite" sets the flag and leaves a.meth,
            // DevA and b.meth as arguments. A last word of "overwrite" is always read as the flag,
            // never as an argument.
            var overwrite = words.Count > 1 && words[^1] == OverwriteWord;
            // Skips the command word, and also drops the flag word when the flag is set.
            var arguments = words.Skip(1).Take(words.Count - (overwrite ? 2 : 1)).ToArray();
            // For example, "crc overwrite" leaves no arguments, so the check fails against the
            // minimum of 1 and the usage line is printed.
            if (arguments.Length < command.MinimumWords)
            {
                Console.WriteLine("usage: " + command.Usage);
                return;
            }

            try
            {
                // GetAwaiter().GetResult() blocks until the command finishes and rethrows its
                // exception unwrapped, not inside an AggregateException, so the catches below see
                // the service's own exception types.
                Print(command.Run(arguments, overwrite).GetAwaiter().GetResult());
            }
            catch (XcsIdException e)
            {
                // This catch comes before the general one so that the error id is printed as well
                // as the message.
                Console.WriteLine($"error: {e.Message} (id {e.ErrorId})");
            }
            catch (Exception e)
            {
                Console.WriteLine($"error: {e.Message}");
            }
        }

        private static void Print(object result)
        {
            // StringEnumConverter prints enum values as their names rather than as numbers.
            Console.WriteLine(JsonConvert.SerializeObject(result, Formatting.Indented, new StringEnumConverter()));
        }

        private static T ReadJson<T>(string fileName)
        {
            // A missing file or invalid JSON throws here, and Run reports it as an error.
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(fileName));
        }

        private static Task<object> Result(object result)
        {
            // Gives an already computed value the Task<object> shape that the command table
            // expects.
            return Task.FromResult(result);
        }

        /// <summary>
        /// Detects the new template pairs and keeps them for download; with none new, the pairs
        /// kept before stay.
        /// </summary>
        private async Task<object> Detect(string[] words, bool overwrite)
        {
            // Only a non-empty result replaces the stored pairs, but the result is printed either
            // way.
            var detected = await _methodDownloadSession.GetDetectedMatchedLatestTemplate();
            if (detected.Count > 0)
            {
                _detectedTemplates = detected;
            }

            return detected;
        }

        /// <summary>
        /// Polls the download status until the session is neither downloading nor cancelling.
        /// </summary>
        private async Task<object> Wait(string[] words, bool overwrite)
        {
            var status = await _methodDownloadSession.GetStatus();
            // Polls every 250 ms with no time limit. It returns the first status in any other
            // state, including Idle when no download was started.
            while (status.State == GhMethodDownloadSessionState.Downloading || status.State == GhMethodDownloadSessionState.Cancelling)
            {
                await Task.Delay(250);
                status = await _methodDownloadSession.GetStatus();
            }

            return status;
        }

        private Task<object> Split(string[] words, bool overwrite)
        {
            var request = new SplitMethodRequest { InputMethodFullFileName = words[0] };
            // Reads device and output words in pairs. For example, IN D1 O1 D2 O2 gives index 1
            // and index 3. An unpaired trailing word is ignored: for IN D1 O1 D2, index 3 fails 3
            // + 1 < 4.
            for (var index = 1; index + 1 < words.Length; index += 2)
            {
                request.SplitMethods.Add(new SplitMethodItem { DeviceName = words[index], SplitMethodFullFileName = words[index + 1] });
            }

            var result = _instrumentMethodProvider.SplitMethod(request, overwrite);
            // LastErrorMessage is read straight after the call so that it reflects this split.
            return Result(new { Result = result, _instrumentMethodProvider.LastErrorMessage });
        }

        private Task<object> Combine(string[] words, bool overwrite)
        {
            // Every word after the output is an input; the minimum of 3 words ensures at least two
            // inputs.
            var request = new CombineMethodsRequest { OutputMethodFullFileName = words[0], CombineMethodFullFileNames = words.Skip(1).ToList() };
            var result = _instrumentMethodProvider.CombineMethods(request, overwrite);
            return Result(new { Result = result, _instrumentMethodProvider.LastErrorMessage });
        }

        /// <summary>
        /// Words split at white space; a word in double quotes may hold spaces.
        /// </summary>
        private static List<string> SplitWords(string line)
        {
            var words = new List<string>();
            var word = new StringBuilder();
            // Quoted tracks whether the scan is inside double quotes. Started marks that a word
            // has begun, even one with no characters.
            var quoted = false;
            var started = false;
            foreach (var character in line)
            {
                // Quote characters are dropped and only switch the mode. So "" yields an empty
                // word, and ab"c d"e yields the single word abc de.
                if (character == '"')
                {
                    quoted = !quoted;
                    started = true;
                }
                else if (char.IsWhiteSpace(character) && !quoted)
                {
                    // Runs of white space add no empty words, because started is false after the
                    // first one.
                    if (started)
                    {
                        words.Add(word.ToString());
                    }

                    word.Clear();
                    started = false;
                }
                else
                {
                    word.Append(character);
                    started = true;
                }
            }

            // An unclosed quote runs to the end of the line, and the text it holds becomes the
            // last word.
            if (started)
            {
                words.Add(word.ToString());
            }

            return words;
        }
    }
}
