/*
 * Talks to the program's web API and to the update feed. TokenLoginAsync and ReportAppLaunchAsync
 * post form-encoded requests, each with an action field, to ApiUrl through the shared authClient.
 * FetchLatestVersionAsync opens its own client from GetSecureHttpClient and tries
 * UpdateManifestUrls in order. Token is the only state kept here: ReportAppLaunchAsync reads it,
 * but TokenLoginAsync takes its token as an argument and never stores it.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using App1;

namespace RalvoRio
{
    public sealed partial class MainWindow
    {
        /// <summary>
        /// 程序自身 Web API 的客户端：Token 登录（绑定账号的自动登录）、最新版本查询与启动上报。
        /// 嵌在 MainWindow 里，以便复用已有的证书固定 HttpClient：登录与上报走 authClient
        /// （其 Cookie 即 AppLogout 清理的服务器登录 Cookie），版本查询走 GetSecureHttpClient。
        /// </summary>
        private static class NaipClient
        {
            // 站点主机与 Web/Chart 页面、AppLogout 清理 Cookie 的主机相同；接口路径在代码中无从得知，
            // 集中在这一项设置里，部署时按服务器实际地址填写。
            internal static string ApiUrl = "https://naip.oceannav.example/api.php";

            // 版本信息与安装包的发布地址：与启动时的 update.json 检查是同一来源
            // （CheckForUpdatesEarlyAsync 的候选 URL）。
            internal static readonly string[] UpdateManifestUrls =
            {
                AppUpdateFeedUrl + "update.json",
                "https://updates.example/api/releases/latest"
            };

            /// <summary>
            /// 当前会话 Token；未登录时为空，此时自动登录跳过，启动上报记为匿名。
            /// </summary>
            internal static string Token { get; set; } = "";

            /// <summary>
            /// Filled by TokenLoginAsync; message is null or empty only when the server sent
            /// neither a message nor a reason.
            /// </summary>
            internal sealed class LoginResult
            {
                public bool ok { get; set; }
                public string user { get; set; }
                public string expire_at { get; set; }
                public string message { get; set; }
                public string reason { get; set; }
            }

            internal sealed class LatestVersionResult
            {
                public bool ok { get; set; }
                public string latest_version { get; set; }
                public string installer_url { get; set; }
            }

            /// <summary>
            /// 用 Token 登录绑定的网页账号。服务器应答按 NaipLoginResponse 解析；
            /// 网络异常抛给调用方（调用方记录日志）。
            /// </summary>
            internal static async Task<LoginResult> TokenLoginAsync(string token)
            {
                // A blank token fails at once without any request.
                if (string.IsNullOrWhiteSpace(token))
                    return new LoginResult { ok = false, message = "未找到登录 Token" };

                var content = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("action", "dotnet_login"),
                    new KeyValuePair<string, string>("token", token)
                });
                // A non-success status does not throw here: the body is still read and parsed, and
                // the status only shapes the failure message below.
                using var response = await authClient.PostAsync(ApiUrl, content);
                string json = await response.Content.ReadAsStringAsync();

                NaipLoginResponse res;
                // A malformed or empty body raises JsonException, and a literal null body
                // deserializes to null; both give a failed result, so an unparseable page with
                // status 502 yields the status text, while the same page with 200 yields the
                // parse-failure text.
                try { res = JsonSerializer.Deserialize(json, AppJsonSerializerContext.Default.NaipLoginResponse); }
                catch (JsonException) { res = null; }
                if (res == null)
                    return new LoginResult { ok = false, message = response.IsSuccessStatusCode ? "数据解析失败" : $"服务器返回 {(int)response.StatusCode}" };

                // The server's own message wins; when it is blank, ReasonText turns the code into
                // text, e.g. reason "no_vip" with an empty message gives the not-a-member text.
                return new LoginResult
                {
                    ok = res.success,
                    user = res.user,
                    expire_at = res.expire_at,
                    reason = res.reason,
                    message = !string.IsNullOrWhiteSpace(res.message) ? res.message : ReasonText(res.reason)
                };
            }

            /// <summary>
            /// Unknown codes pass through unchanged, and a null reason yields null.
            /// </summary>
            private static string ReasonText(string reason) => reason switch
            {
                "not_bound" => "未绑定网页账号",
                "vip_expired" => "会员已过期",
                "no_vip" => "当前账号不是会员",
                _ => reason
            };

            /// <summary>
            /// 读取发布的 update.json（或 Releases 接口），取最新版本号与安装包地址。
            /// 所有候选地址都取不到时返回 ok = false。
            /// </summary>
            internal static async Task<LatestVersionResult> FetchLatestVersionAsync()
            {
                using var client = GetSecureHttpClient(10);
                client.DefaultRequestHeaders.Add("User-Agent", "Ron-Nav-Updater");

                string json = null;
                // Candidates are tried in order and the first answer ends the loop; only
                // HttpRequestException is caught, so a timeout's TaskCanceledException reaches the
                // caller.
                foreach (var url in UpdateManifestUrls)
                {
                    try
                    {
                        json = await client.GetStringAsync(url);
                        break;
                    }
                    catch (HttpRequestException ex)
                    {
                        WriteUpdateLog($"版本查询失败: {url}，原因: {ex.Message}");
                    }
                }
                if (string.IsNullOrWhiteSpace(json)) return new LatestVersionResult { ok = false };

                // Malformed JSON throws from Parse and is not caught here, and neither is the
                // exception TryGetProperty throws when the root is not an object.
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                // 与启动检查相同的两种格式：Releases 格式带 tag_name（"v1.2.3"），传统格式带 latest_version
                string version = "";
                // tag_name wins over latest_version; TrimStart removes every leading v or V, so
                // "v1.2.3" becomes "1.2.3".
                if (root.TryGetProperty("tag_name", out var tag))
                    version = (tag.GetString() ?? "").TrimStart('v', 'V');
                else if (root.TryGetProperty("latest_version", out var latestVersion))
                    version = latestVersion.GetString() ?? "";

                string installerUrl = "";
                // The installer URL is taken from installers.x64.url first, then from the first
                // asset named .exe or .zip (case-insensitive), then from update_url; each later
                // source is tried only while the URL is still empty.
                if (root.TryGetProperty("installers", out var installers)
                    && installers.TryGetProperty("x64", out var x64)
                    && x64.TryGetProperty("url", out var urlElem))
                {
                    installerUrl = urlElem.GetString() ?? "";
                }
                if (string.IsNullOrEmpty(installerUrl) && root.TryGetProperty("assets", out var assets) && assets.ValueKind == JsonValueKind.Array)
                {
                    foreach (var asset in assets.EnumerateArray())
                    {
                        string name = asset.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
                        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                        {
                            // The loop stops at the first matching name even if that asset has no
                            // browser_download_url; the URL then stays empty and update_url is
                            // tried next.
                            installerUrl = asset.TryGetProperty("browser_download_url", out var u) ? u.GetString() ?? "" : "";
                            break;
                        }
                    }
                }
                if (string.IsNullOrEmpty(installerUrl) && root.TryGetProperty("update_url", out var updateUrl))
                    installerUrl = updateUrl.GetString() ?? "";

                // ok depends only on the version, so a result can be ok with an empty
                // installer_url, and an empty version is returned as null.
                return new LatestVersionResult
                {
                    ok = !string.IsNullOrEmpty(version),
                    latest_version = string.IsNullOrEmpty(version) ? null : version,
                    installer_url = installerUrl
                };
            }

            /// <summary>
            /// 上报一次启动。Token 为空时照常上报，服务器记为匿名启动。
            /// </summary>
            internal static async Task<bool> ReportAppLaunchAsync(string version)
            {
                // A null version or token is sent as an empty string.
                var content = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("action", "app_launch"),
                    new KeyValuePair<string, string>("version", version ?? ""),
                    new KeyValuePair<string, string>("token", Token ?? "")
                });
                using var response = await authClient.PostAsync(ApiUrl, content);
                // Only the status counts; the body is ignored and network exceptions propagate.
                return response.IsSuccessStatusCode;
            }
        }
    }
}
