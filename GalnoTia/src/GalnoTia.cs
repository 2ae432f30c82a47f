/*
 * A Windows Forms updater for a game installation. It fetches a signed JSON release manifest over
 * HTTPS, checks its RSA signature, package path and version, and compares that version with the
 * local marker file. If they differ, it downloads the zip, checks its SHA-256, extracts it into a
 * temporary folder and closes running game processes from this installation. It then backs up and
 * overwrites the client files, rolls them back on failure, and starts the game. Main picks a mode
 * from the arguments; in the hidden modes, progress is published as a JSON status file for a
 * management process. A per-installation named mutex lets only one updater apply at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal class GalnoTia : Form
{
    /// <summary>
    /// WebClient whose every request is built by CreateRequest, so package downloads get the same
    /// TLS version, timeouts, disabled redirects and proxy choice as manifest reads.
    /// </summary>
    private sealed class UpdateWebClient : WebClient
    {
        private readonly bool systemProxy;

        internal UpdateWebClient(bool proxy)
        {
            systemProxy = proxy;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            return CreateRequest(address.AbsoluteUri, systemProxy);
        }
    }

    // Transport integrity is bound to this public key, not to technical endpoints.
    private const string PublicKey = "<RSAKeyValue><Modulus>rMHft//NofpD7lkBd1nwkO12piIuZXOwPq8+vKEe6jx3PXYabfdktm5USECds8TFZOYd/v/xuSgG3JBa08jsIqP7EmgjIX7RSjriF0ET7j0TkUn8JgALw2Oe2LFqOZIdh7v89Lt4K2dF0oEw6gcUz7R8aBMZwLulkLsax+Lx3gzzSIf7eX5W66/+F0ls3YoGNzu5tdp+/MRf5S8uJIF1kv5RWcaWn11m4nIBK9L1ZeuEmrlKKZqN81gLImYk0vxse+cnEY7d4khu/5Mro7MVo8ooIRmsebEjtqWrjxw1ZA7XHHxy9uuR1xxq793cOrOfLZK34QoO7YKF6XFOiQ2KA3mh7ZXjZWJn2S2jSSF5mOPRCxxB8WwK56aNdv2Rv0MYj3RMXaJ9FnfJe0pvPR/rotr204YhCnKKJumUttEHY0P7mi4Uw+fS/ok9YPcyDuvz3Vr8omw7QI1osDEAshMCOCJ0vCTER4sxHPsprSMYjTq95qWB7WZOzzWqPXVYn4u1</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    /// <summary>
    /// Base URL for both the manifest and the package; the environment variable, when set, replaces
    /// the built-in default, and every request path is appended to it.
    /// </summary>
    private static readonly string Origin = Environment.GetEnvironmentVariable("TELMEBEX_UPDATE_ORIGIN") ?? "https://203.0.113.10";
    /// <summary>
    /// Wall-clock limit for one manifest attempt in ReadManifest, separate from the 30-second
    /// request timeouts set in CreateRequest.
    /// </summary>
    private const int ManifestAttemptMilliseconds = 10000;
    /// <summary>
    /// Proxy mode that last verified a manifest, written by ReadRelease on a worker thread;
    /// DownloadRelease starts its first attempt in this same mode.
    /// </summary>
    private static bool releaseUsesSystemProxy;
    /// <summary>
    /// Installation root after InstallationRoot; backups, installed files, the progress marker and
    /// process ownership checks are all resolved against it.
    /// </summary>
    private readonly string root;
    /// <summary>
    /// Null in the interactive --apply mode; when set, the form stays hidden and progress goes to
    /// this JSON file.
    /// </summary>
    private readonly string statusFile;
    private readonly Label status;
    private readonly ProgressBar progress;
    private readonly Button retry;
    /// <summary>
    /// While true, FormClosing cancels every close, so the window cannot be closed between closing
    /// the game and finishing the install.
    /// </summary>
    private bool applying;
    /// <summary>
    /// Maps English source text to [Russian, Portuguese]. Keys ending in a space act as prefixes
    /// that Translate joins with a dynamic tail such as an error message or version.
    /// </summary>
    private static readonly Dictionary<string, string[]> Words = new Dictionary<string, string[]>
    {
        {"Cannot download the update. Retry or download the latest client from the website.", new[]{"Не удалось скачать обновление. Повторите попытку или скачайте свежий клиент с сайта.", "Não foi possível baixar a atualização. Tente novamente ou baixe o cliente mais recente no site."}},
        {"Cannot reach the update server. Retry or download the latest client from the website.", new[]{"Не удалось подключиться к серверу обновлений. Повторите попытку или скачайте свежий клиент с сайта.", "Não foi possível acessar o servidor de atualizações. Tente novamente ou baixe o cliente mais recente no site."}},
        {"Another updater is already running. Wait for it to finish.", new[]{"Другая программа обновления уже запущена. Дождитесь её завершения.", "Outro atualizador já está em execução. Aguarde a conclusão."}},
        {"CHECKING", new[]{"ПРОВЕРКА", "VERIFICANDO"}},
        {"Cannot check for updates: ", new[]{"Не удалось проверить обновления: ", "Não foi possível verificar atualizações: "}},
        {"Checking for updates...", new[]{"Проверка обновлений...", "Verificando atualizações..."}},
        {"Checking the signed release manifest...", new[]{"Проверка подписанного описания версии...", "Verificando o manifesto assinado da versão..."}},
        {"Closing the game and backing up your client files...", new[]{"Закрытие игры и резервное копирование файлов клиента...", "Fechando o jogo e criando cópias dos arquivos do cliente..."}},
        {"Connection error: ", new[]{"Ошибка подключения: ", "Erro de conexão: "}},
        {"Downloading Telmebex Reborn ", new[]{"Загрузка Telmebex Reborn ", "Baixando Telmebex Reborn "}},
        {"Game client executable missing.", new[]{"Исполняемый файл клиента отсутствует.", "Executável do cliente ausente."}},
        {"Game client folder not found.", new[]{"Папка клиента не найдена.", "Pasta do cliente não encontrada."}},
        {"Incomplete release package.", new[]{"Неполный пакет версии.", "Pacote da versão incompleto."}},
        {"Installing verified files...", new[]{"Установка проверенных файлов...", "Instalando arquivos verificados..."}},
        {"Invalid archive path.", new[]{"Недопустимый путь в архиве.", "Caminho de arquivo inválido."}},
        {"Missing release version.", new[]{"Не указана версия выпуска.", "Versão do lançamento ausente."}},
        {"Preparing update...", new[]{"Подготовка обновления...", "Preparando atualização..."}},
        {"RETRY", new[]{"ПОВТОРИТЬ", "TENTAR NOVAMENTE"}},
        {"Ready to play.", new[]{"Можно играть.", "Pronto para jogar."}},
        {"Release manifest is too large.", new[]{"Описание версии слишком большое.", "O manifesto da versão é muito grande."}},
        {"Restart helper missing. Please reinstall the latest client.", new[]{"Отсутствует помощник перезапуска. Переустановите последнюю версию клиента.", "O auxiliar de reinício está ausente. Reinstale a versão mais recente do cliente."}},
        {"Restart unavailable. Please reopen Telmebex Reborn.", new[]{"Перезапуск недоступен. Откройте Telmebex Reborn заново.", "Reinício indisponível. Abra o Telmebex Reborn novamente."}},
        {"Retry", new[]{"Повторить", "Tentar novamente"}},
        {"Telmebex Reborn Update", new[]{"Обновление Telmebex Reborn", "Atualização do Telmebex Reborn"}},
        {"The client is up to date.", new[]{"Клиент обновлён.", "O cliente está atualizado."}},
        {"The download checksum does not match. Please retry.", new[]{"Контрольная сумма загрузки не совпадает. Повторите попытку.", "A soma de verificação não corresponde ao arquivo. Tente novamente."}},
        {"The download timed out. Please retry.", new[]{"Время загрузки истекло. Повторите попытку.", "O tempo de download expirou. Tente novamente."}},
        {"The game did not close. Please reopen it manually.", new[]{"Игра не закрылась. Откройте её заново вручную.", "O jogo não fechou. Abra-o novamente manualmente."}},
        {"The release signature is invalid.", new[]{"Недействительная подпись версии.", "A assinatura da versão é inválida."}},
        {"The update operation timed out. Check your connection and retry.", new[]{"Время обновления истекло. Проверьте подключение и повторите попытку.", "A atualização expirou. Verifique a conexão e tente novamente."}},
        {"This launcher cannot start the updater.", new[]{"Лаунчер не может запустить обновление.", "Este launcher não consegue iniciar o atualizador."}},
        {"UPDATE", new[]{"ОБНОВИТЬ", "ATUALIZAR"}},
        {"UPDATING", new[]{"ОБНОВЛЕНИЕ", "ATUALIZANDO"}},
        {"Unexpected archive layout.", new[]{"Неожиданная структура архива.", "Estrutura de arquivo inesperada."}},
        {"Unexpected release URL.", new[]{"Неожиданный адрес версии.", "Endereço da versão inesperado."}},
        {"Update complete. Starting Telmebex Reborn...", new[]{"Обновление завершено. Запуск Telmebex Reborn...", "Atualização concluída. Iniciando Telmebex Reborn..."}},
        {"Update failed: ", new[]{"Обновление не удалось: ", "Falha na atualização: "}},
        {"Update required: ", new[]{"Требуется обновление: ", "Atualização necessária: "}},
        {"Updater is missing. Install the latest client package for your operating system.", new[]{"Программа обновления отсутствует. Установите свежий пакет клиента для вашей ОС.", "O atualizador está ausente. Instale o pacote mais recente do cliente para seu sistema operacional."}},
        {"Verifying the download...", new[]{"Проверка загрузки...", "Verificando o download..."}}
    };

    // The management process may contend with the detached applier briefly.
    private static readonly object logLock = new object();
    /// <summary>
    /// Serializes WriteStatus calls inside this process so two threads never publish the same
    /// status file at once.
    /// </summary>
    private static readonly object statusLock = new object();

    /// <summary>
    /// Reads the language file under roaming application data on every call: "ru" gives ru, "pt_BR"
    /// or "pt" gives pt, and any other value or any read failure gives en.
    /// </summary>
    private static string Language()
    {
        try
        {
            string value = File.ReadAllText(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "StandaloneLoaderFT", "Local Store", "language.txt")).Trim();
            return value == "ru" ? "ru" : (value == "pt_BR" || value == "pt" ? "pt" : "en");
        }
        catch { return "en"; }
    }

    /// <summary>
    /// Exact keys are tried first; otherwise the first prefix key the text starts with is
    /// translated and the rest is translated recursively. For example, in Portuguese "Update
    /// required: 2.1" becomes "Atualização necessária: " plus "2.1", which has no entry and stays
    /// unchanged. Text already in Russian or Portuguese matches nothing and is returned as is.
    /// </summary>
    private static string Translate(string value)
    {
        string lang = Language();
        if (lang == "en" || value == null)
        {
            return value;
        }
        // Index 0 is Russian and 1 is Portuguese, matching the order of every array in Words.
        int index = lang == "ru" ? 0 : 1;
        string[] translated;
        if (Words.TryGetValue(value, out translated))
        {
            return translated[index];
        }
        foreach (KeyValuePair<string, string[]> pair in Words)
        {
            if (pair.Key.EndsWith(" ") && value.StartsWith(pair.Key, StringComparison.Ordinal))
            {
                return pair.Value[index] + Translate(value.Substring(pair.Key.Length));
            }
        }
        return value;
    }

    /// <summary>
    /// Appends one UTC-timestamped line to a log under local application data. Once the file passes
    /// 100 KiB (102400 bytes), it is emptied before the append rather than rotated. IO and access
    /// errors are swallowed, so logging can never fail an update.
    /// </summary>
    private static void ConnectionLog(string text)
    {
        // Diagnostics only; never expose raw exception text to users.
        try
        {
            lock (logLock)
            {
                string folder = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData), "Telmebex Reborn");
                Directory.CreateDirectory(folder);
                string file = Path.Combine(folder, "updater.log");
                if (File.Exists(file) && new FileInfo(file).Length > 102400)
                {
                    File.WriteAllText(file, "");
                }
                File.AppendAllText(file, DateTime.UtcNow.ToString("o") + " " + text +
                    Environment.NewLine, new UTF8Encoding(false));
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Builds a short log code with no message text. For a WebException, it is the status name plus
    /// the HTTP status when a response exists, for example "ProtocolError HTTP 404"; that response
    /// is closed here. A TimeoutException gives "Timeout", and anything else gives its type name.
    /// </summary>
    private static string ConnectionCode(Exception error)
    {
        WebException web = error as WebException;
        if (web != null)
        {
            HttpWebResponse response = web.Response as HttpWebResponse;
            string code = web.Status.ToString() + (response == null ? "" :
                " HTTP " + (int)response.StatusCode);
            if (response != null)
            {
                response.Close();
            }
            return code;
        }
        return error is TimeoutException ? "Timeout" : error.GetType().Name;
    }

    /// <summary>
    /// Forces TLS 1.2 process-wide on each call. A null proxy means a direct connection that
    /// ignores the system proxy. Keep-alive is off, so every attempt opens a fresh connection, and
    /// with redirects disabled a 3xx answer from the origin is not followed.
    /// </summary>
    private static HttpWebRequest CreateRequest(string url, bool systemProxy)
    {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
        request.Proxy = systemProxy ? WebRequest.DefaultWebProxy : null;
        request.UserAgent = "TelmebexRebornUpdater/2";
        request.Timeout = 30000;
        request.ReadWriteTimeout = 30000;
        request.KeepAlive = false;
        request.AllowAutoRedirect = false;
        return request;
    }

    /// <summary>
    /// Normalizes the path and trims a trailing separator so DirectoryInfo.Name is the last
    /// segment. A native\windows-x64 or windows-x86 folder maps to its grandparent only when that
    /// folder has the layout file reading "bundled-native-v1" and the game executable. For example,
    /// C:\Games\X\native\windows-x64 becomes C:\Games\X; anything else comes back unchanged.
    /// </summary>
    private static string InstallationRoot(string folder)
    {
        // Platform clients/ then native/platform/ -> shared installation root.
        folder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
        DirectoryInfo native = new DirectoryInfo(folder);
        if ((native.Name == "windows-x64" || native.Name == "windows-x86") &&
            native.Parent != null && native.Parent.Name == "native" && native.Parent.Parent != null)
        {
            string root = native.Parent.Parent.FullName;
            string layout = Path.Combine(root, "launcher-layout.txt");
            if (File.Exists(layout) && File.ReadAllText(layout).Trim() == "bundled-native-v1" &&
                File.Exists(Path.Combine(root, "Telmebex Reborn.exe")))
            {
                return root;
            }
        }
        return folder;
    }

    /// <summary>
    /// Matches the executable's directory, ignoring case, against the root itself and its two
    /// native platform folders. Deeper subfolders do not match, and folder must already be a full
    /// path without a trailing separator.
    /// </summary>
    private static bool OwnsClient(string executable, string folder)
    {
        // Only stop the installation being updated, never an unrelated copy.
        string directory = Path.GetDirectoryName(Path.GetFullPath(executable));
        return String.Equals(directory, folder, StringComparison.OrdinalIgnoreCase) ||
            String.Equals(directory, Path.Combine(folder, "native", "windows-x64"), StringComparison.OrdinalIgnoreCase) ||
            String.Equals(directory, Path.Combine(folder, "native", "windows-x86"), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A channel file whose trimmed text is "windows-x64" selects the x64 package; a missing file
    /// or any other text selects the default package. ReadRelease uses the same choice to pick the
    /// manifest, and VerifyRelease requires the signed path to equal it.
    /// </summary>
    private static string PackagePath(string folder)
    {
        folder = InstallationRoot(folder);
        string channelFile = Path.Combine(folder, "release-channel.txt");
        return File.Exists(channelFile) && File.ReadAllText(channelFile).Trim() == "windows-x64"
            ? "/assets/Telmebex-Reborn-Online-x64.zip" : "/assets/Telmebex-Reborn-Online.zip";
    }

    /// <summary>
    /// Quotes one argument for the Windows command-line parser. Backslashes are doubled only before
    /// a quote or at the end, and a quote gets an escaping backslash. Example: C:\My Games\ becomes
    /// "C:\My Games\\", and a\"b becomes "a\\\"b".
    /// </summary>
    private static string QuoteArgument(string value)
    {
        StringBuilder quoted = new StringBuilder("\"");
        int backslashes = 0;
        foreach (char c in value)
        {
            if (c == '\\')
            {
                backslashes++;
                continue;
            }
            quoted.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
            backslashes = 0;
            quoted.Append(c);
        }
        quoted.Append('\\', backslashes * 2);
        return quoted.Append('"').ToString();
    }

    /// <summary>
    /// Runs the blocking request on a pool thread and races it against a 10-second delay. The
    /// request object is shared through Interlocked so the timeout path can abort it. The expired
    /// flag covers the case where the timeout fires before that object exists, in which case the
    /// worker aborts itself. A random query value keeps each fetch from being served from a cache.
    /// </summary>
    private static byte[] ReadManifest(bool systemProxy, string manifestPath)
    {
        HttpWebRequest request = null;
        int expired = 0;
        Task<byte[]> download = Task.Run(() =>
        {
            HttpWebRequest ownedRequest = CreateRequest(Origin + manifestPath +
                "?check=" + Guid.NewGuid().ToString("N"), systemProxy);
            Interlocked.Exchange(ref request, ownedRequest);
            // CompareExchange with equal values is used only as an atomic read of the flag.
            if (Interlocked.CompareExchange(ref expired, 0, 0) != 0)
            {
                ownedRequest.Abort();
                throw new TimeoutException();
            }
            using (HttpWebResponse response = (HttpWebResponse)ownedRequest.GetResponse())
            {
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    throw new WebException("Unexpected manifest response.", null,
                        WebExceptionStatus.ProtocolError, response);
                }
                using (Stream stream = response.GetResponseStream())
                using (MemoryStream buffer = new MemoryStream())
                {
                    byte[] block = new byte[4096];
                    int count;
                    while ((count = stream.Read(block, 0, block.Length)) > 0)
                    {
                        // Checked before writing, so no more than 65536 bytes are buffered. The
                        // plain Exception thrown here is not retried by ReadRelease.
                        if (buffer.Length + count > 65536)
                        {
                            throw new Exception("Release manifest is too large.");
                        }
                        buffer.Write(block, 0, count);
                    }
                    return buffer.ToArray();
                }
            }
        });
        // True when the delay wins the race, meaning the attempt took longer than
        // ManifestAttemptMilliseconds.
        if (!Task.WhenAny(download, Task.Delay(ManifestAttemptMilliseconds)).GetAwaiter().GetResult()
            .Equals(download))
        {
            Interlocked.Exchange(ref expired, 1);
            HttpWebRequest owned = Interlocked.CompareExchange(ref request, null, null);
            if (owned != null) { owned.Abort(); }
            // Observes the abandoned task's eventual exception so it is not left unobserved after
            // the caller moves on.
            download.ContinueWith(t => { var unused = t.Exception; },
                TaskContinuationOptions.OnlyOnFaulted);
            throw new TimeoutException();
        }
        return download.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Does nothing when no status file is set. Otherwise it serializes phase, translated message
    /// and percent, writes them to a uniquely named temporary file, and swaps that file into place.
    /// If every attempt fails, it only logs the last error code, so status publication never fails
    /// the caller.
    /// </summary>
    private static void WriteStatus(string file, string phase, string message, int percent = 0)
    {
        if (String.IsNullOrEmpty(file))
        {
            return;
        }
        lock (statusLock)
        {
        // Publish atomically so the management process never reads a partial file.
        string temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        Exception error = null;
        // "updating" messages give up fast (5 tries, 80 ms of sleep at most), while ready,
        // required and error phases keep trying for up to 49 × 40 = 1960 ms.
        int attempts = phase == "updating" ? 5 : 50;
        int delayMs = phase == "updating" ? 20 : 40;
        try
        {
            string json = new JavaScriptSerializer().Serialize(new
            { phase = phase, message = Translate(message), percent = percent });
            for (int attempt = 0; attempt < attempts; attempt++)
            {
                try
                {
                    File.WriteAllText(temporary, json, new UTF8Encoding(false));
                    // File.Replace needs an existing destination, so the very first publication
                    // uses Move instead.
                    if (File.Exists(file))
                    {
                        File.Replace(temporary, file, null);
                    }
                    else
                    {
                        File.Move(temporary, file);
                    }
                    return;
                }
                catch (IOException writeError)
                {
                    error = writeError;
                }
                catch (UnauthorizedAccessException writeError)
                {
                    error = writeError;
                }
                if (attempt + 1 < attempts)
                {
                    Thread.Sleep(delayMs);
                }
            }
            ConnectionLog("status publication deferred phase=" + phase + " code=" +
                ConnectionCode(error));
        }
        finally
        {
            try
            {
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        }
    }

    /// <summary>
    /// Makes three attempts: direct, then system proxy, then direct again, pausing 500 ms and then
    /// 1000 ms between them. Only network, IO and timeout failures are retried. A bad signature, a
    /// wrong path, a missing field or malformed JSON propagates at once. When all three attempts
    /// fail, the caller sees one generic message.
    /// </summary>
    private static Dictionary<string, object> ReadRelease(string folder)
    {
        string path = PackagePath(folder);
        string manifestPath = path == "/assets/Telmebex-Reborn-Online-x64.zip"
            ? "/assets/client-update-x64.json" : "/assets/client-update.json";
        // Attempt one is direct; attempt two is native system proxy detection.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            bool systemProxy = attempt == 1;
            Stopwatch timing = Stopwatch.StartNew();
            try
            {
                ConnectionLog("manifest attempt=" + (attempt + 1) + " HTTPS " +
                    (systemProxy ? "system-proxy" : "direct"));
                byte[] data = ReadManifest(systemProxy, manifestPath);
                Dictionary<string, object> release = VerifyRelease(data, path);
                releaseUsesSystemProxy = systemProxy;
                ConnectionLog("manifest verified elapsedMs=" + timing.ElapsedMilliseconds);
                return release;
            }
            catch (Exception error)
            {
                // For example, "The release signature is invalid." is a plain Exception and ends
                // the loop at once instead of being retried through another route.
                if (!(error is WebException || error is IOException || error is TimeoutException))
                {
                    throw;
                }
                ConnectionLog("manifest failed elapsedMs=" + timing.ElapsedMilliseconds +
                    " code=" + ConnectionCode(error));
                if (attempt < 2)
                {
                    Thread.Sleep(500 * (attempt + 1));
                }
            }
        }
        throw new Exception("Cannot reach the update server. Retry or download the latest client from the website.");
    }

    /// <summary>
    /// The envelope holds base64 "payload" and "signature". The signature is checked as RSA PKCS#1
    /// v1.5 with SHA-256 over the decoded payload bytes, and only then is the payload parsed. A
    /// missing field throws from the dictionary indexer and a non-string value throws on the cast;
    /// neither is retried.
    /// </summary>
    private static Dictionary<string, object> VerifyRelease(byte[] raw, string expectedPath)
    {
        if (raw.Length > 65536)
        {
            throw new Exception("Release manifest is too large.");
        }
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        Dictionary<string, object> envelope = serializer.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(raw));
        byte[] payload = Convert.FromBase64String((string)envelope["payload"]);
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
        {
            rsa.FromXmlString(PublicKey);
            if (!rsa.VerifyData(payload, "SHA256", Convert.FromBase64String((string)envelope["signature"])))
            {
                throw new Exception("The release signature is invalid.");
            }
        }
        Dictionary<string, object> release = serializer.Deserialize<Dictionary<string, object>>(
            Encoding.UTF8.GetString(payload));
        // A correctly signed manifest for the other package, such as the x64 one when the default
        // was expected, is still rejected.
        if ((expectedPath != "/assets/Telmebex-Reborn-Online.zip" && expectedPath != "/assets/Telmebex-Reborn-Online-x64.zip")
            || (string)release["path"] != expectedPath)
        {
            throw new Exception("Unexpected release URL.");
        }
        if (String.IsNullOrWhiteSpace((string)release["version"]))
        {
            throw new Exception("Missing release version.");
        }
        return release;
    }

    /// <summary>
    /// Current only when no update-in-progress marker exists and the trimmed version file equals
    /// the signed version exactly. Any difference, older or newer, counts as an update, and an
    /// interrupted install leaves the marker behind, so the next run reinstalls.
    /// </summary>
    private static bool IsCurrent(string folder, Dictionary<string, object> release)
    {
        folder = InstallationRoot(folder);
        string marker = Path.Combine(folder, "release-version.txt");
        string incomplete = Path.Combine(folder, "update-in-progress");
        return !File.Exists(incomplete) && File.Exists(marker) && File.ReadAllText(marker).Trim() == (string)release["version"];
    }

    private GalnoTia(string folder, string progressFile = null)
    {
        statusFile = progressFile;
        // With a status file, the form runs invisibly and outside the taskbar; RunUpdate reveals
        // it only when a failure happens after files may have changed.
        if (statusFile != null) { Opacity = 0; ShowInTaskbar = false; }
        root = InstallationRoot(folder);
        Text = Translate("Telmebex Reborn Update");
        Width = 540; Height = 185; StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
        status = new Label { Dock = DockStyle.Top, Height = 65, Text = "Preparing update...", Padding = new Padding(15) };
        progress = new ProgressBar { Dock = DockStyle.Top, Height = 24 };
        retry = new Button { Dock = DockStyle.Bottom, Height = 40, Text = Translate("Retry"), Visible = false };
        Controls.Add(progress); Controls.Add(status); Controls.Add(retry);
        // Both the Retry button and the first Shown event run the whole RunUpdate sequence from
        // the manifest onward.
        retry.Click += async (s, e) => await RunUpdate();
        Shown += async (s, e) => await RunUpdate();
        // Also cancels Close calls made by the code itself while applying is set, which is why
        // RunUpdate clears the flag before closing.
        FormClosing += (s, e) => { if (applying) { e.Cancel = true; } };
    }

    /// <summary>
    /// Touches controls, so it must run on the UI thread. The untranslated text is published
    /// because WriteStatus does its own translation, and the bar's current value goes out as the
    /// percent.
    /// </summary>
    private void Report(string text)
    {
        status.Text = Translate(text);
        WriteStatus(statusFile, "updating", text, progress.Value);
    }

    /// <summary>
    /// Streams the file through SHA-256 and returns lowercase hex without separators. The
    /// manifest's sha256 value is compared exactly, so it must be lowercase hex too.
    /// </summary>
    private static string Hash(string file)
    {
        using (SHA256 sha = SHA256.Create()) using (FileStream stream = File.OpenRead(file))
        {
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
    }

    /// <summary>
    /// Makes up to three attempts, each into its own .part-N file. The watchdog abandons an attempt
    /// after 35 seconds without a progress event, and one stopwatch gives all attempts a shared
    /// 10-minute budget. Only a file whose hash matches the signed manifest is moved to the final
    /// zip name. A checksum mismatch is a plain Exception and fails at once without further
    /// attempts.
    /// </summary>
    private async Task DownloadRelease(Dictionary<string, object> release, string zip)
    {
        Stopwatch timing = Stopwatch.StartNew();
        for (int attempt = 0; attempt < 3; attempt++)
        {
            // Attempt two switches from the proxy mode that verified the manifest
            // to the other one; HTTPS only.
            bool systemProxy = attempt == 1 ? !releaseUsesSystemProxy : releaseUsesSystemProxy;
            // A separate name per attempt means a cancelled attempt whose file is still held open
            // cannot collide with the next attempt's file.
            string partial = zip + ".part-" + attempt;
            bool failed = false;
            try
            {
                using (UpdateWebClient client = new UpdateWebClient(systemProxy))
                {
                    long lastProgress = DateTime.UtcNow.Ticks;
                    int publishedPercent = -1;
                    // WebClient raises this event on the UI context that started the download, so
                    // the bar can be set directly. Status is published only when the whole percent
                    // changes, which is at most 101 writes.
                    client.DownloadProgressChanged += (s, e) =>
                    {
                        // Written here and read by the polling loop below, hence the interlocked
                        // access to a 64-bit value.
                        Interlocked.Exchange(ref lastProgress, DateTime.UtcNow.Ticks);
                        progress.Value = Math.Max(0, Math.Min(100, e.ProgressPercentage));
                        if (progress.Value != publishedPercent)
                        {
                            WriteStatus(statusFile, "updating", "Downloading Telmebex Reborn " +
                                release["version"] + "...", progress.Value);
                            publishedPercent = progress.Value;
                        }
                    };
                    ConnectionLog("download attempt=" + (attempt + 1) + " HTTPS " +
                        (systemProxy ? "system-proxy" : "direct"));
                    Task request = client.DownloadFileTaskAsync(new Uri(Origin + release["path"]), partial);
                    while (!request.IsCompleted)
                    {
                        // The overall 10-minute budget is also checked mid-download, so a slow but
                        // steadily progressing transfer is cut off as well.
                        if (timing.Elapsed > TimeSpan.FromMinutes(10) ||
                            DateTime.UtcNow.Ticks - Interlocked.Read(ref lastProgress) > TimeSpan.FromSeconds(35).Ticks)
                        {
                            client.CancelAsync();
                            // Gives the cancellation up to two seconds to release the file before
                            // the attempt is abandoned.
                            await Task.WhenAny(request, Task.Delay(2000));
                            // This private partial file is renamed only on success.
                            request.ContinueWith(
                                t => { var unused = t.Exception; },
                                TaskContinuationOptions.OnlyOnFaulted);
                            throw new TimeoutException();
                        }
                        // Polls every 250 ms on the UI context without blocking it, so the window
                        // keeps responding.
                        await Task.WhenAny(request, Task.Delay(250));
                    }
                    await request;
                }
                // Hashing runs off the UI thread because the package can be large.
                string actual = await Task.Run(() => Hash(partial));
                if (actual != (string)release["sha256"])
                {
                    throw new Exception("The download checksum does not match. Please retry.");
                }
                File.Move(partial, zip);
                ConnectionLog("download verified elapsedMs=" + timing.ElapsedMilliseconds);
                return;
            }
            catch (Exception error)
            {
                if (!(error is WebException || error is IOException || error is TimeoutException))
                {
                    throw;
                }
                failed = true;
                ConnectionLog("download failed code=" + ConnectionCode(error));
                // Once the shared budget is spent, no further attempts are made and the generic
                // failure below is thrown.
                if (timing.Elapsed > TimeSpan.FromMinutes(10))
                {
                    break;
                }
            }
            finally
            {
                // Release WebClient handles before deleting an incomplete attempt.
                if (File.Exists(partial))
                {
                    try { File.Delete(partial); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }
            // Waits 500 ms after the first failure and 1000 ms after the second; there is no wait
            // after the last attempt.
            if (failed && attempt < 2)
            {
                await Task.Delay(500 * (attempt + 1));
            }
        }
        throw new Exception("Cannot download the update. Retry or download the latest client from the website.");
    }

    /// <summary>
    /// Every entry must sit under the fixed top-level folder, which is removed. Each resulting
    /// target is resolved to a full path and must stay inside unpack, and entries with an empty
    /// Name are treated as directories. Files that already exist are overwritten.
    /// </summary>
    private static void ExtractRelease(string zip, string unpack)
    {
        using (ZipArchive archive = ZipFile.OpenRead(zip))
        {
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                string name = entry.FullName.Replace('\\', '/');
                if (!name.StartsWith("Telmebex Reborn/", StringComparison.Ordinal))
                {
                    throw new Exception("Unexpected archive layout.");
                }
                // Strips the 16-character "Telmebex Reborn/" prefix; the root folder entry itself
                // becomes empty and is skipped.
                name = name.Substring(16);
                if (name.Length == 0)
                {
                    continue;
                }
                string target = Path.GetFullPath(Path.Combine(unpack, name));
                // For example, an entry whose remainder is "../x.dll" resolves outside unpack and
                // stops the whole extraction. This check relies on unpack being a full path with
                // no trailing separator.
                if (!target.StartsWith(unpack + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    throw new Exception("Invalid archive path.");
                }
                if (entry.Name.Length == 0)
                {
                    Directory.CreateDirectory(target);
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                entry.ExtractToFile(target, true);
            }
        }
    }

    /// <summary>
    /// Copies each unpacked file over the matching path under root. Before that, any existing file
    /// is copied into a mirror path under backup and recorded as replaced; new files are recorded
    /// as installed. Both lists grow one file at a time, so after a failure mid-way they hold
    /// exactly what changed.
    /// </summary>
    private void InstallFiles(string unpack, string backup, List<string> installed, List<string> replaced)
    {
        List<string> files = new List<string>(Directory.GetFiles(unpack, "*", SearchOption.AllDirectories));
        // Sorts on false before true, so files named release-version.txt are copied last and the
        // version marker appears only after every other file is in place.
        files.Sort((a, b) =>
            (Path.GetFileName(a) == "release-version.txt").CompareTo(Path.GetFileName(b) == "release-version.txt"));
        foreach (string file in files)
        {
            // The +1 skips the separator that follows unpack in each path, leaving a path relative
            // to the unpacked root.
            string relative = file.Substring(unpack.Length + 1);
            string destination = Path.Combine(root, relative);
            string preserved = Path.Combine(backup, relative);
            if (File.Exists(destination))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(preserved));
                File.Copy(destination, preserved, true);
                replaced.Add(relative);
            }
            else
            {
                installed.Add(relative);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            File.Copy(file, destination, true);
        }
    }

    /// <summary>
    /// Runs on the UI thread and pushes heavy steps to Task.Run. The order is: manifest, currency
    /// check, fresh temporary work folder, download, extraction, then a package check for the
    /// executable and a matching version file. After that come closing the game, writing the
    /// marker, backing up and installing, removing the marker, and launching. Any failure is
    /// reported, with rollback only once files may have changed, and the work folder is always
    /// deleted.
    /// </summary>
    private async Task RunUpdate()
    {
        retry.Visible = false;
        string work = null;
        string backup = null;
        var installed = new List<string>();
        var replaced = new List<string>();
        bool mayHaveInstalled = false;
        try
        {
            Report("Checking the signed release manifest...");
            Dictionary<string, object> release = await Task.Run(() => ReadRelease(root));
            if (IsCurrent(root, release))
            {
                Report("The client is up to date.");
                WriteStatus(statusFile, "ready", "Ready to play.", 0);
                // In hidden mode the form closes because the status file already says ready; the
                // interactive window stays open showing the message.
                if (statusFile != null) { Close(); }
                return;
            }
            work = Path.Combine(Path.GetTempPath(), "TelmebexRebornUpdate-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            string zip = Path.Combine(work, "release.zip");
            Report("Downloading Telmebex Reborn " + release["version"] + "...");
            await DownloadRelease(release, zip);
            Report("Verifying the download...");
            string unpack = Path.Combine(work, "unpacked");
            Directory.CreateDirectory(unpack);
            await Task.Run(() => ExtractRelease(zip, unpack));
            // A package without release-version.txt throws from ReadAllText here, which is still
            // before any installed file is touched.
            if (!File.Exists(Path.Combine(unpack, "Telmebex Reborn.exe")) ||
                File.ReadAllText(Path.Combine(unpack, "release-version.txt")).Trim() != (string)release["version"])
            {
                throw new Exception("Incomplete release package.");
            }
            applying = true;
            Report("Closing the game and backing up your client files...");
            await Task.Run(() => CloseClient());
            // Set after the game is closed and before any file is touched, so the rollback below
            // runs only once files may have changed; cleared once the install is complete.
            mayHaveInstalled = true;
            // Stores the version being applied; while this marker exists, IsCurrent reports not
            // current even if the version file already matches.
            File.WriteAllText(Path.Combine(root, "update-in-progress"), (string)release["version"]);
            // Backups are named by local time to the second and kept, one folder per applied
            // update.
            backup = Path.Combine(root, "update-backups", DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            Directory.CreateDirectory(backup);
            Report("Installing verified files...");
            await Task.Run(() => InstallFiles(unpack, backup, installed, replaced));
            // The marker is removed only after every file has been copied, so an interruption
            // before this line forces a reinstall on the next check.
            File.Delete(Path.Combine(root, "update-in-progress"));
            mayHaveInstalled = false;
            applying = false;
            Report("Update complete. Starting Telmebex Reborn...");
            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(root, "Telmebex Reborn.exe"));
            start.WorkingDirectory = root;
            Process.Start(start);
            Close();
        }
        catch (Exception error)
        {
            // Restore every file replaced before the interruption. Only remove
            // new files while the update marker proves this transaction owns them.
            string note = "";
            // A null backup means the failure came before the backup folder existed, so no restore
            // is attempted.
            if (mayHaveInstalled && backup != null)
            {
                try
                {
                    foreach (string relative in replaced)
                    {
                        // Replaced files are restored from the backup first, then files that did
                        // not exist before are deleted.
                        File.Copy(Path.Combine(backup, relative), Path.Combine(root, relative), true);
                    }
                    foreach (string relative in installed)
                    {
                        string file = Path.Combine(root, relative);
                        if (File.Exists(file)) { File.Delete(file); }
                    }
                    // The marker is cleared only when the restore fully succeeds; otherwise it
                    // stays, and the message points to the backup folder.
                    File.Delete(Path.Combine(root, "update-in-progress"));
                    note = " Previous client files restored.";
                }
                catch (Exception) { note = " Restore the client from: " + backup; }
            }
            applying = false;
            // For network failures the message is the generic text from ReadRelease or
            // DownloadRelease, not raw exception details.
            Report("Update failed: " + error.Message + note);
            retry.Visible = true;
            // status.Text is already translated; passing it through Translate again returns it
            // unchanged because no key matches translated text.
            WriteStatus(statusFile, "error", status.Text, 0);
            if (statusFile != null)
            {
                // When files may have changed, the hidden form is revealed so the user sees the
                // result and the Retry button; otherwise the status file carries the error and the
                // process exits.
                if (mayHaveInstalled) { Opacity = 1; ShowInTaskbar = true; Activate(); }
                else { Close(); }
            }
        }
        finally
        {
            if (work != null)
            {
                try { Directory.Delete(work, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }

    /// <summary>
    /// Looks for both process names in the current session and stops only those whose executable
    /// belongs to this installation. Each gets a main-window close request and four seconds to
    /// exit, then a kill and up to four more seconds. A process that exits during inspection throws
    /// InvalidOperationException, which is ignored.
    /// </summary>
    private void CloseClient()
    {
        foreach (string name in new[] { "Telmebex Reborn", "TelmebexPresence" })
        {
            foreach (Process process in Process.GetProcessesByName(name))
            {
                using (process)
                {
                    try
                    {
                        string path = ClientProcessPath.Read(process);
                        // A null path skips the process, so a client whose location cannot be read
                        // is left running.
                        if (path == null || process.SessionId != Process.GetCurrentProcess().SessionId ||
                            !OwnsClient(path, root))
                        {
                            continue;
                        }
                        process.CloseMainWindow();
                        if (!process.WaitForExit(4000))
                        {
                            process.Kill();
                            process.WaitForExit(4000);
                        }
                    }
                    catch (InvalidOperationException) { }
                }
            }
        }
    }

    /// <summary>
    /// Selects the mode from the arguments. --restart waits for this installation's client to exit,
    /// then starts it. --check writes a ready, required or error status. --launcher and the
    /// no-argument form copy this executable to the temp folder and start the copy in an apply
    /// mode. --apply and --apply-launcher open the update form, and any other argument shape
    /// returns silently.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        try
        {
            // The trailing separator is trimmed so the folder passed on to --apply matches the
            // form used by the path comparisons elsewhere.
            string folder = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            if (args.Length == 2 && args[0] == "--restart")
            {
                string target = InstallationRoot(args[1]);
                string executable = Path.Combine(target, "Telmebex Reborn.exe");
                if (!File.Exists(executable))
                {
                    throw new Exception("Game client executable missing.");
                }
                foreach (Process process in Process.GetProcessesByName("Telmebex Reborn"))
                {
                    using (process)
                    {
                        // Only this applier's runtime remains running after Apply.
                        string path = ClientProcessPath.Read(process);
                        if (path != null && process.SessionId == Process.GetCurrentProcess().SessionId &&
                            OwnsClient(path, target) &&
                            !process.WaitForExit(15000))
                        {
                            throw new Exception("The game did not close. Please reopen it manually.");
                        }
                    }
                }
                Process.Start(new ProcessStartInfo(executable) { WorkingDirectory = target });
                return;
            }
            if (args.Length == 3 && args[0] == "--check")
            {
                try
                {
                    Dictionary<string, object> release = ReadRelease(args[1]);
                    bool current = IsCurrent(args[1], release);
                    // For example, a signed version of 2.1 that differs from the local marker
                    // publishes phase "required" with "Update required: 2.1".
                    WriteStatus(args[2], current ? "ready" : "required",
                        current ? "Ready to play." : "Update required: " + release["version"], 0);
                }
                catch (Exception error)
                {
                    WriteStatus(args[2], "error", "Cannot check for updates: " + error.Message, 0);
                    // A nonzero exit code lets the management process detect a failed check
                    // without parsing the status file.
                    Environment.ExitCode = 1;
                }
                return;
            }
            if (args.Length == 3 && args[0] == "--launcher")
            {
                string temporary = Path.Combine(Path.GetTempPath(), "TelmebexRebornUpdater-" + Guid.NewGuid().ToString("N") + ".exe");
                // The update runs from a temporary copy, so the updater executable inside the
                // installation can itself be overwritten by the package.
                File.Copy(Application.ExecutablePath, temporary);
                WriteStatus(args[2], "updating", "Preparing update...", 0);
                ProcessStartInfo startLauncherApply = new ProcessStartInfo(
                    temporary,
                    "--apply-launcher " + QuoteArgument(args[1]) + " " + QuoteArgument(args[2]));
                startLauncherApply.UseShellExecute = false;
                // UseShellExecute must be false for CreateNoWindow to apply, so the hidden applier
                // starts without a console window.
                startLauncherApply.CreateNoWindow = true;
                Process.Start(startLauncherApply);
                return;
            }
            if (args.Length == 3 && args[0] == "--apply-launcher")
            {
                RunForm(args[1], args[2]);
                return;
            }
            if (args.Length == 0)
            {
                string temporary = Path.Combine(Path.GetTempPath(), "TelmebexRebornUpdater-" + Guid.NewGuid().ToString("N") + ".exe");
                File.Copy(Application.ExecutablePath, temporary);
                // UseShellExecute true starts the copy as a separate shell-launched process; the
                // quoted folder survives spaces and trailing backslashes.
                Process.Start(new ProcessStartInfo(temporary, "--apply " + QuoteArgument(folder)) { UseShellExecute = true });
                return;
            }
            if (args.Length != 2 || args[0] != "--apply")
            {
                return;
            }
            // The --apply folder must contain the game executable directly; RunForm then maps it
            // to the installation root and checks again.
            folder = Path.GetFullPath(args[1]);
            if (!File.Exists(Path.Combine(folder, "Telmebex Reborn.exe")))
            {
                throw new Exception("Game client folder not found.");
            }
            RunForm(folder, null);
        }
        catch (Exception error)
        {
            // Never leave the old client silently closed or without a visible reason.
            if (args.Length == 3)
            {
                WriteStatus(args[2], "error", error.Message, 0);
            }
            else
            {
                MessageBox.Show(error.Message, "Telmebex Reborn Update");
            }
        }
    }

    /// <summary>
    /// The lock key is the uppercase hex SHA-256 of the lowercased root path, so paths that differ
    /// only in case share one mutex. The Local\ prefix limits the mutex to the current session.
    /// WaitOne(0) never blocks; a second updater reports an error and exits.
    /// </summary>
    private static void RunForm(string folder, string progressFile = null)
    {
        // Managed clients/ and native/ launchers must serialize on the whole
        // installation, not the clients/ subfolder.
        folder = InstallationRoot(folder);
        if (!File.Exists(Path.Combine(folder, "Telmebex Reborn.exe")))
        {
            throw new Exception("Game client folder not found.");
        }
        string key;
        using (SHA256 sha = SHA256.Create())
        {
            byte[] digest = sha.ComputeHash(Encoding.UTF8.GetBytes(folder.ToLowerInvariant()));
            key = BitConverter.ToString(digest).Replace("-", "");
        }
        using (Mutex mutex = new Mutex(false, "Local\\TelmebexRebornUpdate-" + key))
        {
            bool owned = false;
            try
            {
                try { owned = mutex.WaitOne(0); }
                catch (AbandonedMutexException) { owned = true; }
                if (!owned)
                {
                    WriteStatus(progressFile, "error", "Another updater is already running. Wait for it to finish.", 0);
                    return;
                }
                Application.EnableVisualStyles();
                Application.Run(new GalnoTia(folder, progressFile));
            }
            finally
            {
                if (owned)
                {
                    // ReleaseMutex throws when the caller does not own the mutex, so it is called
                    // only after a successful acquisition.
                    mutex.ReleaseMutex();
                }
            }
        }
    }
}
