/*
 * Decides at startup whether the app may continue, based on a JSON options file and a version
 * check against either a remote folder listing or a local distributive options file. UpdateChecker
 * reloads UpdateCheckerOptions on each call. Load creates a default file in NeedToInit mode when
 * the file is missing or unreadable, and ShowNeedToInitMessage reports that state. CheckForUpdate
 * dispatches on the mode: the folder mode downloads a page through GetUrlContent and extracts
 * versions with a regex, while the distributive mode reads a second file in the same options
 * format. Every dialog is shown synchronously on the WPF dispatcher.
 */
using System.Text;
using System.Text.RegularExpressions;

using System.Net.Http;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using System.IO;
using System.Windows;
using System.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.Linq;

namespace UpdateAppChecker
{
    /// <summary>
    /// Downloads a URL's body as bytes. A null timeout means no limit, and a non-success status
    /// yields null. Network failures and timeouts surface as exceptions for the caller to handle.
    /// </summary>
    public static class DownloadExtention
    {
        public static async Task<byte[]?> GetUrlContent(string url, TimeSpan? timeout = null)
        {
            // A fresh HttpClient is created and disposed per call, so the timeout applies only to
            // this request.
            using (var client = new HttpClient() { Timeout = timeout ?? TimeSpan.FromMilliseconds(System.Threading.Timeout.Infinite) })
            using (var result = await client.GetAsync(url))
            {
                return result.IsSuccessStatusCode ? await result.Content.ReadAsByteArrayAsync() : null;
            }
        }
    }
    /// <summary>
    /// Writes a property's value followed by a fixed JSON comment, so the generated options file
    /// explains its own fields. It is used only for writing: CanRead is false, so on
    /// deserialization Newtonsoft falls back to its default handling of the property.
    /// </summary>
    public class JsonCommentConverter : JsonConverter
    {
        public JsonCommentConverter(string comment) => _comment = comment;
        /// <summary>
        /// Built from attribute arguments such as the one on UpdateCheckMode, which passes
        /// StringEnumConverter so the enum is written by name. If the given type is not a
        /// JsonConverter, the 'as' cast leaves the base converter null and the plain-value path is
        /// used.
        /// </summary>
        public JsonCommentConverter(string comment, Type jsonConverterType) =>
            (_comment, _baseJsonConverter) = (comment, Activator.CreateInstance(jsonConverterType) as JsonConverter);

        public override bool CanConvert(Type objectType) => true;
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (_baseJsonConverter == null)
            {
                writer.WriteValue(value);
            }
            else
            {
                _baseJsonConverter.WriteJson(writer, value, serializer);
            }
            // The comment comes after the value, e.g. the TimeOutMilliseconds entry is written as
            // 5000 followed by its comment text.
            writer.WriteComment(_comment);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        public override bool CanRead => false;

        private readonly string _comment;
        private readonly JsonConverter? _baseJsonConverter;
    }

    /// <summary>
    /// Contract used by the app at startup: one call reports whether the options file still needs
    /// setting up, and the other returns whether to continue, or null when the check itself failed.
    /// </summary>
    public interface IUpdateChecker
    {
        bool ShowNeedToInitMessage();
        Task<bool?> CheckForUpdate();
    }

    public class UpdateChecker : IUpdateChecker
    {
        /// <summary>
        /// Every check reloads this file, so edits to it take effect on the next call.
        /// </summary>
        readonly string _updateCheckerOptionsFilePath;
        readonly string _appVersion;
        readonly string _defaultVersion;

        /// <param name="updateCheckerOptionsFilePath">абсолютный или относительный путь к файлу с опциями</param>
        /// <param name="appVersion">версия исполняемого файла</param>
        /// <param name="defaultVersion">версия использующаяся при генерации файла с опциями по умолчанию</param>
        public UpdateChecker(string updateCheckerOptionsFilePath, string appVersion, string defaultVersion)
        {
            this._updateCheckerOptionsFilePath = updateCheckerOptionsFilePath;
            this._appVersion = appVersion;
            this._defaultVersion = defaultVersion;
        }
        /// <returns>true - продолжаем</returns>
        public bool showNeedToUpateMessage( string newVersion)
        {
            // Dispatcher.Invoke runs the dialog synchronously on the UI thread, so boxResult is
            // assigned before the return below reads it.
            var boxResult = MessageBoxResult.Yes;
            Application.Current.Dispatcher.Invoke(() =>
            {
                boxResult = Xceed.Wpf.Toolkit.MessageBox.Show(Application.Current.MainWindow
                    , $"New version is avaliable: {newVersion} (update recomended){Environment.NewLine}Continue?"
                    , "Warning"
                    , MessageBoxButton.YesNo, MessageBoxImage.Warning);
            });
            return (boxResult == MessageBoxResult.Yes);
        }
        public bool ShowNeedToInitMessage()
        {
            // Load writes a default file when none exists or it cannot be parsed, and the default
            // mode is NeedToInit, so a first run lands in this branch.
            var versionInfo = UpdateCheckerOptions.Load(in this._updateCheckerOptionsFilePath,in this._defaultVersion);
            if (versionInfo.UpdateCheckMode == UpdateCheckModeEm.NeedToInit)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Xceed.Wpf.Toolkit.MessageBox.Show(Application.Current.MainWindow
                        , $"Please init the Update Checker Options file: '{this._updateCheckerOptionsFilePath}'."
                        , "Warning"
                        , MessageBoxButton.OK, MessageBoxImage.Warning);
                });
                return true;
            }
            return false;
        }

        /// <summary>
        /// Если null - связи с сервером нет
        /// </summary>
        /// <returns>true - продолжаем</returns>
        public async Task<bool?> CheckForUpdate()
        {
            var versionInfo = UpdateCheckerOptions.Load(in this._updateCheckerOptionsFilePath, in this._defaultVersion);

            // NeedToInit falls to the default branch and yields false, meaning the app should not
            // continue until the file is configured.
            switch (versionInfo.UpdateCheckMode)
            {
                case UpdateCheckModeEm.ByYandexFolder:
                    return await checkByYandexFolder(versionInfo);

                case UpdateCheckModeEm.ByDistributive:
                    return checkByDistributive(versionInfo);

                case UpdateCheckModeEm.NoCheck:
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns null when the URL is unusable, the download fails or no version is found, true
        /// when the app is up to date, and otherwise the user's answer to the update prompt. The
        /// prefix check lowercases the URL first, so both http and https URLs pass it.
        /// </summary>
        private async Task<bool?> checkByYandexFolder(UpdateCheckerOptions versionInfo )
        {
            //yandex
            if (!versionInfo.YandexFolderUrl.ToLower().StartsWith("http"))
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Xceed.Wpf.Toolkit.MessageBox.Show(Application.Current.MainWindow
                        , $"Wrong url for update check (see '{versionInfo.YandexFolderUrl}')"
                        , "Error"
                        , MessageBoxButton.OK, MessageBoxImage.Error);
                });
                return null;
            }
            // The configured folder URL is appended to a fixed service address rather than fetched
            // directly, and the service's response is what the regex scans.
            var yaFolderUrl = "https://getfile.dokpub.com/yandex/get/" + versionInfo.YandexFolderUrl;
            try
            {
                // The timeout comes from the options and is 5000 ms by default.
                var yaFolderBytes = await DownloadExtention.GetUrlContent(yaFolderUrl, TimeSpan.FromMilliseconds(versionInfo.TimeOutMilliseconds));
                if (yaFolderBytes == null)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        Xceed.Wpf.Toolkit.MessageBox.Show(Application.Current.MainWindow
                            , $"Wrong url for yandex update check (see '{versionInfo.YandexFolderUrl}')"
                            , "Error"
                            , MessageBoxButton.OK, MessageBoxImage.Error);
                    });
                    return null;
                }
                var yaFolder = Encoding.UTF8.GetString(yaFolderBytes);
                var versions = new List<string>();
                // Each match contributes its named 'version' group, and duplicates are dropped
                // while first-seen order is kept. For example, a listing naming 2023.04.25.txt
                // twice and 2023.04.25[2].txt once gives two entries.
                foreach (var match in versionInfo.YandexVersionRegex.Matches(yaFolder))
                {
                    var version = ((Match)match).Groups["version"].Value;
                    if (!versions.Contains(version))
                    {
                        versions.Add(version);
                    }
                }
                if (versions.Count == 0)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        Xceed.Wpf.Toolkit.MessageBox.Show(Application.Current.MainWindow
                            , $"The yandex folder (see '{versionInfo.YandexFolderUrl}') doesn't contains matched (to '{versionInfo.YandexVersionRegEx}') versions"
                            , "Error"
                            , MessageBoxButton.OK, MessageBoxImage.Error);
                    });
                    return null;
                }
                // The default List sort uses the same culture-sensitive string order as the
                // comparison below, so Last() is the newest version under that order.
                versions.Sort();
                // Versions are compared as culture-sensitive strings, which works only because
                // the default pattern yields fixed-width dates: "2023.04.25" < "2023.05.01". A
                // bracket suffix sorts after its base, "2023.04.25" < "2023.04.25[2]", but "[10]"
                // would sort before "[2]".
                if (String.Compare(this._appVersion, versions.Last()) < 0)
                {
                    // The app is behind, so the user decides whether to continue anyway.
                    return showNeedToUpateMessage(versions.Last());
                }
            }
            catch (Exception ex) when (ex is TaskCanceledException || ex is HttpRequestException)
            {
                // Only timeout and HTTP failures are caught here. The full exception text is shown
                // with a pointer to the options file, and other exception types propagate to the
                // caller.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Xceed.Wpf.Toolkit.MessageBox.Show(Application.Current.MainWindow
                        , ex.ToString() + $"{Environment.NewLine}Check the '{this._updateCheckerOptionsFilePath}' file."
                        , "Update check error"
                        , MessageBoxButton.OK, MessageBoxImage.Error);
                });
                return null;
            }
            // Reached only when the app is already current.
            return true;
        }
        /// <summary>
        /// Compares the app version with the Version field of a second file in the same JSON format
        /// as the options. Unlike the folder mode it never returns null: a missing or unreadable
        /// file asks the user whether to continue.
        /// </summary>
        private bool? checkByDistributive(UpdateCheckerOptions versionInfo)
        {
            //файл дистрибутива
            if (!File.Exists(versionInfo.DistributiveOptionsPath))
            {
                var boxResult = MessageBoxResult.Yes;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    boxResult = Xceed.Wpf.Toolkit.MessageBox.Show(Application.Current.MainWindow
                        , $"The distributive file '{versionInfo.DistributiveOptionsPath}' doen't exist.{Environment.NewLine}Continue?"
                        , "Error"
                        , MessageBoxButton.YesNo, MessageBoxImage.Error);
                });
                return (boxResult == MessageBoxResult.Yes);
            }
            try
            {
                var jsonTxt = File.ReadAllText(versionInfo.DistributiveOptionsPath);
                // Only Version is read from this object, so its regex is never built.
                var distributiveVersionInfo = JsonConvert.DeserializeObject<UpdateCheckerOptions>(jsonTxt);
                // Uses the same string comparison as the folder mode. For example, app 2023.04.25
                // against 2023.05.01 gives a negative result and triggers the prompt.
                if (String.Compare(this._appVersion, distributiveVersionInfo.Version) < 0)
                {
                    return showNeedToUpateMessage(distributiveVersionInfo.Version);
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any failure reading or parsing the file, such as malformed JSON, lets the user
                // choose whether to continue.
                var boxResult = MessageBoxResult.Yes;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    boxResult = Xceed.Wpf.Toolkit.MessageBox.Show(Application.Current.MainWindow
                        , ex.ToString() + $"{Environment.NewLine}Check the distributive file: '{versionInfo.DistributiveOptionsPath}'.{Environment.NewLine}Continue?"
                        , "Update check error"
                        , MessageBoxButton.YesNo, MessageBoxImage.Error);
                });
                return (boxResult == MessageBoxResult.Yes);
            }
        }
    }

    /// <summary>
    /// Written by name through StringEnumConverter. NeedToInit is the mode of every generated
    /// default file.
    /// </summary>
    public enum UpdateCheckModeEm
    {
        NeedToInit, NoCheck, ByYandexFolder, ByDistributive
    }

    public class UpdateCheckerOptions
    {
        /// <summary>
        /// A missing file, a file that deserializes to null, or any exception while reading,
        /// parsing or compiling the pattern leads to save. Save overwrites the file with defaults
        /// and returns those defaults.
        /// </summary>
        public static UpdateCheckerOptions Load(in string jsonFilePath, in string defaultVersion)
        {
            if (!File.Exists(jsonFilePath))
            {
                return save(in jsonFilePath, in defaultVersion);
            }
            try
            {
                var jsonTxt = File.ReadAllText(jsonFilePath);
                var versionInfo = JsonConvert.DeserializeObject<UpdateCheckerOptions>(jsonTxt);
                //set regular expression by string
                if (versionInfo == null)
                {
                    return save(in jsonFilePath, in defaultVersion);
                }
                // The regex is JsonIgnore'd and must be rebuilt from YandexVersionRegEx after
                // every load. An invalid pattern throws here and is handled by the catch below.
                versionInfo.YandexVersionRegex = new Regex(versionInfo.YandexVersionRegEx, RegexOptions.Compiled);
                return versionInfo;
            }
            catch (Exception)
            {
            }
            return save(in jsonFilePath, in defaultVersion);
        }

        /// <summary>
        /// режим проверки обновлений: NeedToInit, NoCheck, ByYandexFolder, ByDistributive
        /// </summary>
        [JsonProperty]
        [JsonConverter(typeof(JsonCommentConverter)
            , "режим проверки обновлений: NeedToInit, NoCheck, ByYandexFolder, ByDistributive"
            , typeof(StringEnumConverter))]
        public UpdateCheckModeEm UpdateCheckMode { get; private set; } = UpdateCheckModeEm.NeedToInit;
        /// <summary>
        /// In a distributive file this is the version compared against, and a generated options
        /// file holds defaultVersion here. Private setters are filled by Newtonsoft because of
        /// [JsonProperty].
        /// </summary>
        [JsonProperty]
        public string Version { get; private set; } = "";
        [JsonProperty]
        public string YandexFolderUrl { get; private set; } = "Your yandex folder url";
        /// <summary>
        /// With the default pattern, 2023.04.25[2].txt yields version 2023.04.25[2]. The bracket
        /// holds a single digit.
        /// </summary>
        [JsonProperty]
        [JsonConverter(typeof(JsonCommentConverter)
            , "рег.выражение для поиска в yandex-папке txt файла имя которого это последняя версия, по умолчанию типа: 2023.04.25.txt или 2023.04.25[2].txt")]
        public string YandexVersionRegEx { get; private set; } = @"(?<version>\d{4}\.\d{2}\.\d{2}(\[\d\])?)\.txt";
        /// <summary>
        /// Null until Load or save assigns it, so an instance obtained by plain deserialization has
        /// no compiled regex.
        /// </summary>
        [JsonIgnore]
        public Regex YandexVersionRegex { get; private set; } = null!;
        /// <summary>
        /// timeout ожидания ответа по yandex ссылке в миллисекундах
        /// </summary>
        [JsonProperty]
        [JsonConverter(typeof(JsonCommentConverter), "timeout ожидания ответа по yandex ссылке в миллисекундах")]
        public int TimeOutMilliseconds { get; private set; } = 5000;
        /// <summary>
        /// Null in a fresh instance. Save fills it with placeholder text, so ByDistributive reports
        /// a missing file until it is edited.
        /// </summary>
        [JsonProperty]
        public string DistributiveOptionsPath { get; private set; } = null!;
        [JsonProperty]
        public string ReleaseNotes { get; private set; } = "Release Notes:";


        public UpdateCheckerOptions()
        {
        }
        /// <summary>
        /// Creates the default options in NeedToInit mode and compiles their regex. It fills the
        /// distributive placeholder from the options file's own name, e.g. options.json for
        /// cfg/options.json, then overwrites the file with indented JSON. Write errors are not
        /// caught here.
        /// </summary>
        internal static UpdateCheckerOptions save(in string jsonFilePath, in string defaultVersion)
        {
            var versionInfo = new UpdateCheckerOptions() { Version = defaultVersion };
            versionInfo.YandexVersionRegex = new Regex(versionInfo.YandexVersionRegEx, RegexOptions.Compiled);
            versionInfo.DistributiveOptionsPath = $"Your path to the distributive '{Path.GetFileName(jsonFilePath)}' file";
            var jsonTxt = JsonConvert.SerializeObject(versionInfo, Formatting.Indented);
            File.WriteAllText(jsonFilePath, jsonTxt);
            return versionInfo;
        }
    }
}
