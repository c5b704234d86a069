/*
 * Builds localization data for script-based mod content by pairing each .js file with the
 * same-named .txt files in a sibling "localization" folder. It then loads their text through
 * LocalizationLoader and scans the script for every call token in ScriptEntryDefinitions, passing
 * each call's argument text to that definition's Parse. After the scan, "$" keys in the en_us file
 * that no call defined get placeholder variables. LoadTopicsData also merges XML-loaded topic data
 * into the script entry with the same path minus extension.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BelnoFen.ModsLocalizationUtility.DAL;
using BelnoFen.ModsLocalizationUtility.DAL.LocalizableVariables;
using BelnoFen.ModsLocalizationUtility.DAL.ScriptDefinitions;
using BelnoFen.ModsLocalizationUtility.Helpers.Loading.Xmls;

namespace BelnoFen.ModsLocalizationUtility.Helpers.Loading.Scripts
{
    public static class ModsLocalizationDataScriptsLoader
    {
        /// <summary>
        /// Several tokens share one letter; for example, all four quest calls map to "q". The
        /// Ordinal comparer makes lookups here case-sensitive, while the script scan below matches
        /// tokens ignoring case.
        /// </summary>
        public static readonly Dictionary<string, string> ScriptEntryShortnameBinding
            = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                {"topic.AddPhrase", "p"},
                {"topic.AddChoice", "c"},
                {"topic.SetTitle", "t"},
     
                {"topic.QuestStart", "q"},
                {"topic.QuestAddLog", "q"},
                {"topics.QuestStart", "q"},
                {"topics.QuestAddLog", "q"},
     
                {"game.SendNotification", "n"},
                {"game.SendNotificationError", "n"},

                {"generator.AddNPCShipToSystem", "i"},
                {"NpcGenerator.SpawnNpcsStep", "i"},

                {"generator.ReportLoadingPhase", "x"},

                {"game.HackingAddLogMessage", "s"}
            };

        /// <summary>
        /// Array order is scan order: LoadLocalizationData makes one full pass over each script per
        /// definition, in this sequence.
        /// </summary>
        public static readonly BaseScriptEntryDefinition[]ScriptEntryDefinitions = new List<BaseScriptEntryDefinition>
        {
            new GenericScriptEntryDefinition("topic.AddPhrase", 0),//p
            new GenericScriptEntryDefinition("topic.AddChoice", 1),//c
            new GenericScriptEntryDefinition("topic.SetTitle", 0),//t
        
            new GenericScriptEntryDefinition("topic.QuestStart", 1),//q
            new GenericScriptEntryDefinition("topic.QuestAddLog", 1),//q
            new GenericScriptEntryDefinition("topics.QuestStart", 2),//q
            new GenericScriptEntryDefinition("topics.QuestAddLog", 2),//q
        
            new DoubleVariablesScriptEntryDefinition("game.SendNotification", 1, 2),//n
            new DoubleVariablesScriptEntryDefinition("game.SendNotificationError", 1, 2),//n
        
            new GenericScriptEntryDefinition("generator.AddNPCShipToSystem", 0),//i
            new GenericScriptEntryDefinition("NpcGenerator.SpawnNpcsStep", 4),//i
        
            new GenericScriptEntryDefinition("generator.ReportLoadingPhase", 0),//x
        
            new GenericScriptEntryDefinition("game.HackingAddLogMessage", 1),//s
        }.ToArray();

        /// <summary>
        /// The folder name is appended without a separator, so directoryPath must already end in
        /// one; for example, "mods/a/" gives "mods/a/scripts".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<FileLocalizationData> LoadScriptsData(
            string directoryPath,
            string[] availableLanguages)
        {
            return LoadScriptsData(new[] {directoryPath + "scripts"},
                                   availableLanguages);
        }

        /// <summary>
        /// The result holds the topic script entries first, followed by the XML entries, which by
        /// then carry the script entries' merged data.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<FileLocalizationData> LoadTopicsData(
            string directoryPath,
            string[] availableLanguages)
        {
            var topicsPath = directoryPath + "topics";
            var dataFromScripts = LoadScriptsData(new[] {topicsPath},
                                                   availableLanguages);

            // Keying by directory plus file name without extension lets "topics/x.js" and
            // "topics/x.xml" meet at the same key.
            var dataFromScriptsDictionary = dataFromScripts.ToDictionary(
                r => Path.Combine(Path.GetDirectoryName(r.SourceFilePath), Path.GetFileNameWithoutExtension(r.SourceFilePath)));

            var dataFromXmlList = ModsLocalizationDataXmlLoader.LoadXmlsData(
                topicsPath,
                availableLanguages);

            // fill variables and localization data from xml
            foreach (FileLocalizationData dataFromXml in dataFromXmlList)
            {
                var path = dataFromXml.SourceFilePath;
                // Each XML needs a same-named .js beside it; otherwise this indexer throws
                // KeyNotFoundException.
                var dataFromFile = dataFromScriptsDictionary[Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path))];

                // The XML's variables replace the placeholders made for its keys in the shared .txt.
                foreach (var variable in dataFromXml.Variables)
                {
                    dataFromFile.Variables[variable.Key] = variable.Value;
                }

                // Per language, the XML's translations overwrite matching keys in the script's
                // file. A language the script lacks takes the XML's LocalizationFile object
                // itself, so both entries then share it.
                foreach (LocalizationFile localizationFile in dataFromXml.LocalizationFilesDictionary.Values)
                {
                    LocalizationFile existingLocalizationFile;
                    if (dataFromFile.LocalizationFilesDictionary.TryGetValue(localizationFile.Language, out existingLocalizationFile))
                    {
                        var dict = existingLocalizationFile.Dictionary;
                        foreach (var keyvalue in localizationFile.Dictionary)
                        {
                            dict[keyvalue.Key] = keyvalue.Value;
                        }
                    }
                    else
                    {
                        dataFromFile.LocalizationFilesDictionary[localizationFile.Language] = localizationFile;
                    }
                }

                // This runs only after the merge, so dataFromFile already holds the XML's
                // variables and translations.
                dataFromXml.InheritData(dataFromFile);
            }

            dataFromScripts.AddRange(dataFromXmlList);
            return dataFromScripts;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int CalculateLineIndex(string scriptBody,
                                              int toIndex)
        {
            var lineIndex = 1;
            var lineNewLineIndex = 0;
            while ((lineNewLineIndex = scriptBody.IndexOf("\n",
                                                          lineNewLineIndex,
                                                          StringComparison.InvariantCulture))
                   != -1)
            {
                if (lineNewLineIndex > toIndex)
                {
                    break;
                }

                lineNewLineIndex += "\n".Length;
                lineIndex++;
            }

            return lineIndex;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void LoadLocalizationData(
            string[] availableLanguages,
            List<FileLocalizationData> result)
        {
            // step 1 - load the localization data
            LocalizationLoader.LoadLocalization(availableLanguages, result);

            // step 2 - load the topic specific data from scripts
            foreach (var resultFile in result)
            {
                var file = JavascriptLoader.LoadScriptBodyFromFile(resultFile.SourceFilePath);

                foreach (var scriptEntryDefinition in ScriptEntryDefinitions)
                {
                    var findString =
                        scriptEntryDefinition.Token
                        + "(";

                    var entrySearchFromIndex = 0;
                    while (true)
                    {
                        // The search ignores case, so "Topic.addphrase(" also matches
                        // "topic.AddPhrase(".
                        entrySearchFromIndex = file.IndexOf(findString, entrySearchFromIndex, StringComparison.InvariantCultureIgnoreCase);

                        if (entrySearchFromIndex == -1)
                        {
                            break;
                        }

                        var tokenStartIndex = entrySearchFromIndex;

                        // Moving past "(" makes the argument text start here and makes the next
                        // search resume after this call.
                        entrySearchFromIndex += findString.Length;

                        // The argument end is one before the first ";", which drops the closing
                        // ")". If there is no ";", this becomes -2, the count goes negative, and
                        // Substring throws into the catch below.
                        var searchInClosingBraceToIndex = file.IndexOf(";", entrySearchFromIndex, StringComparison.Ordinal) - 1;
                        var entryLineIndex = CalculateLineIndex(file, entrySearchFromIndex);

                        // Trace for 'topic.AddPhrase("hi");': the token ends at 16 and ";" is at
                        // 21, so the end is 20 and the count is 4, which yields '"hi"' (indices 16
                        // to 19).
                        var entryValuesCount = searchInClosingBraceToIndex - entrySearchFromIndex;
                        try
                        {
                            scriptEntryDefinition.Parse(entryLineIndex,
                                                        tokenStartIndex,
                                                        file.Substring(entrySearchFromIndex, entryValuesCount),
                                                        resultFile);
                        }
                        catch (Exception exception)
                        {
                            // Only the message is carried over, extended with the line and the
                            // script path so a bad call can be located.
                            throw new Exception($"{exception.Message} at line: {entryLineIndex} at file {resultFile.SourceFilePath}");
                        }
                    }
                }

                // Runs after the scan so that variables defined by script calls are kept. A script
                // with no en_us localization file makes this indexer throw KeyNotFoundException.
                foreach (var variableToken in resultFile.LocalizationFilesDictionary["en_us"].Dictionary.Keys)
                {
                    if (!variableToken.StartsWith("$")
                        || resultFile.Variables.ContainsKey(variableToken))
                    {
                        continue;
                    }

                    // The ContainsKey check above keeps Add from throwing on a duplicate key.
                    resultFile.Variables.Add(variableToken, new JavascriptNotDefinedLocalizableVariable(variableToken, 0));
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static List<FileLocalizationData> LoadScriptsData(
            string[] onlyFromPaths,
            string[] availableLanguages)
        {
            // All .txt files under the given paths are parsed once up front and then filtered per
            // script.
            var localizationFiles = onlyFromPaths.SelectMany(
                                                      p => DirectoryHelper.GetFiles(p,
                                                                                    "*.txt",
                                                                                    SearchOption.AllDirectories)
                                                                          .Select(LocalizationFile.ParseFromPath))
                                                 .ToArray();


            var result = new List<FileLocalizationData>();

            var scriptFilePaths = onlyFromPaths.SelectMany(
                                             p => DirectoryHelper.GetFiles(p,
                                                                           "*.js",
                                                                           SearchOption.AllDirectories))
                                         .Select(p => p.Replace(@"\", "/"));

            foreach (var scriptFilePath in scriptFilePaths)
            {
                var directoryPath = Path.GetDirectoryName(scriptFilePath);
                var localizationDirectoryPath = Path.Combine(directoryPath, "localization");
                var scriptFileWithoutExt = Path.GetFileNameWithoutExtension(scriptFilePath);

                // A match needs the script's name and a path starting with its localization
                // folder, ordinal and case-sensitive, so files in subfolders of that folder count
                // too. ToDictionary throws if two matching files share a language.
                var localizationFilesDictionary = localizationFiles.Where(
                                                                       locFile => locFile.LocalizableFileName == scriptFileWithoutExt
                                                                                  && locFile.FilePath.StartsWith(localizationDirectoryPath, StringComparison.Ordinal))
                                                                   .ToDictionary(l => l.Language);

                result.Add(new FileLocalizationData(scriptFilePath, localizationFilesDictionary, FileType.JavaScript));
            }

            // Entries are created first so that localization loading and the script scan run over
            // the whole batch in one call.
            LoadLocalizationData(availableLanguages, result);
            return result;
        }
    }
}
