/*
 * Checks an HTTPS feed for a newer release, downloads its package to a temporary file and hands it
 * to the store. The result is one of the strings "invalid", "current", "held", "staged" or
 * "unavailable". Check drives the steps: fetch and read the envelope, test its expiry, test
 * whether it is new, download the package, then Stage and Queue it. Fetch does each bounded
 * download under its own deadline.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

sealed class UpdateFeed : IDisposable {
    internal const string Name = "latest.rissalto";
    readonly Uri latest;
    readonly HttpClient http;

    internal UpdateFeed(Uri latest, HttpMessageHandler handler) {
        // The address must be absolute HTTPS, with no user info, query or fragment, and its path
        // must end in "/" + Name.
        if (!latest.IsAbsoluteUri || latest.Scheme != Uri.UriSchemeHttps || latest.UserInfo != "" || latest.Query != "" || latest.Fragment != "" || !latest.AbsolutePath.EndsWith("/" + Name, StringComparison.Ordinal)) throw new InvalidDataException("Expected a fixed HTTPS RISSALTO feed URL.");
        this.latest = latest;
        // The timeout is infinite because Fetch gives each request its own deadline through
        // CancelAfter.
        http = new HttpClient(handler) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        http.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true, NoStore = true };
    }

    internal string Check(Store store, System.Threading.CancellationToken stop, Action preparing = null) {
        string temp = null;
        try {
            byte[] envelope;
            using (var memory = new MemoryStream()) {
                // The envelope may be at most Release.EnvelopeLimit bytes, with no exact size
                // required, and must arrive within six seconds.
                Fetch(latest, memory, Release.EnvelopeLimit, null, TimeSpan.FromSeconds(6), stop).GetAwaiter().GetResult();
                envelope = memory.ToArray();
            }
            Release release = store.ReadEnvelope(envelope);
            var now = DateTime.UtcNow;
            // The expiry must be in the future and at most 45 days ahead. For example, an expiry
            // 60 days from now gives "invalid".
            if (release.ExpiresUtc <= now || release.ExpiresUtc > now.AddDays(45)) return "invalid";
            // A release that is not new gives "current" only when it matches a non-empty active
            // slot. Otherwise it gives "held".
            if (!store.IsNew(release)) return store.State.Active != "" && release.Slot == store.State.Active ? "current" : "held";
            if (preparing != null) preparing();
            temp = Path.Combine(store.Root, "download-" + Guid.NewGuid().ToString("N") + ".part");
            using (var file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                // The package name is resolved against the feed address, so it replaces the last
                // path segment.
                Fetch(new Uri(latest, release.PackageName), file, release.Length, release.Length, TimeSpan.FromMinutes(3), stop).GetAwaiter().GetResult();
                // Flush(true) writes the file to disk before Stage reads it.
                file.Flush(true);
            }
            // These checks keep a stop request from staging or queueing the release. The
            // cancellation becomes "unavailable".
            stop.ThrowIfCancellationRequested();
            store.Stage(release, temp);
            stop.ThrowIfCancellationRequested();
            store.Queue(release);
            return "staged";
        } catch (System.Security.Cryptography.CryptographicException) {
            return "invalid";
        } catch (FormatException) {
            return "invalid";
        } catch (InvalidDataException) {
            // An InvalidDataException, such as an oversized download, counts as "invalid" unless a
            // stop was requested.
            return stop.IsCancellationRequested ? "unavailable" : "invalid";
        } catch (HttpRequestException) {
            return "unavailable";
        } catch (ObjectDisposedException) {
            return "unavailable";
        } catch (OperationCanceledException) {
            return "unavailable";
        } catch (IOException) {
            return "unavailable";
        } catch (UnauthorizedAccessException) {
            return "unavailable";
        } finally {
            // The temporary file is deleted on every exit, including success.
            if (temp != null) {
                try { File.Delete(temp); } catch (IOException) {} catch (UnauthorizedAccessException) {}
            }
        }
    }

    async Task Fetch(Uri uri, Stream output, long limit, long? exact, TimeSpan time, System.Threading.CancellationToken stop) {
        using (var linked = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(stop)) {
            linked.CancelAfter(time);
            var token = linked.Token;
            using (var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
            using (token.Register(response.Dispose)) {
                if (response.StatusCode != System.Net.HttpStatusCode.OK) throw new HttpRequestException("Release unavailable.");
                var length = response.Content.Headers.ContentLength;
                // A declared length is checked before any reading. With limit 10 and exact 10, a
                // header of 12 throws. A missing header skips this check.
                if (length.HasValue && (length > limit || (exact != null && length != exact))) throw new InvalidDataException("Unexpected HTTP length.");
                using (var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false)) {
                    long total = 0;
                    var buffer = new byte[128 * 1024];
                    while (true) {
                        token.ThrowIfCancellationRequested();
                        int count = await source.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false);
                        if (count == 0) break;
                        total += count;
                        if (total > limit) throw new InvalidDataException("Oversized download.");
                        output.Write(buffer, 0, count);
                    }
                    // A short body throws EndOfStreamException. Check catches it as an IOException
                    // and returns "unavailable", not "invalid".
                    if (exact != null && total != exact) throw new EndOfStreamException("Interrupted download.");
                }
            }
        }
    }

    public void Dispose() { http.Dispose(); }
}
