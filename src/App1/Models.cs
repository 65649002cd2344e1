/*
 * Plain data classes with no logic, shaped after JSON documents: a root summary whose products
 * point to per-product manifests, which nest releases, revisions and downloadable files with
 * optional split volumes, plus a separate FSS manifest layout and request and response bodies for
 * login, account binding and a rich-text info panel. Property names are lowercase snake_case as
 * the keys are written, not C# style. Revision numbers differ by shape: int in CurrentInfo and
 * Revision, string in FssCurrent and FssRevision.
 */
using System.Collections.Generic;

namespace App1
{
    // 根级：latest.json
    public class RootLatest
    {
        public int schema { get; set; }
        /// <summary>
        /// Keyed by product name; each summary gives that product's current cycle and revision plus
        /// the URLs of its full manifest.
        /// </summary>
        public Dictionary<string, ProductSummary> products { get; set; }
        public UpdateNotes update_notes { get; set; }
        public string cover_image { get; set; }
    }

    public class UpdateNotes
    {
        public string title { get; set; }
        public string date { get; set; }
        public string summary { get; set; }
        public List<string> changes { get; set; }
    }

    // 每个产品概览（RNC / ENC...）
    public class ProductSummary
    {
        public CurrentInfo current { get; set; }
        public string latest_url { get; set; }
        public string manifest_url { get; set; }
    }

    public class CurrentInfo
    {
        public string cycle { get; set; }  // 目前为字符串
        public int rev { get; set; }
    }

    // product 清单：q7rnc-latest.json
    public class ProductManifest
    {
        public int schema { get; set; }
        public string product { get; set; }
        public string base_url { get; set; }
        public CurrentInfo current { get; set; }
        /// <summary>
        /// Keyed by a string, while each CycleRelease value also carries a cycle of its own.
        /// </summary>
        public Dictionary<string, CycleRelease> releases { get; set; }
    }

    public class CycleRelease
    {
        public string cycle { get; set; }
        public List<Revision> revisions { get; set; }
    }

    public class Revision
    {
        public int rev { get; set; }
        /// <summary>
        /// One file per revision; the revisions list itself imposes no order.
        /// </summary>
        public DownloadFileInfo file { get; set; }
    }

    public class DownloadFileInfo
    {
        public string version { get; set; }
        public string name { get; set; }
        public string path { get; set; }
        public string url { get; set; }
        /// <summary>
        /// Held as long so sizes above int.MaxValue bytes fit.
        /// </summary>
        public long size { get; set; }
        public string sha256 { get; set; }
        /// <summary>
        /// Parts of a split archive, joined in index order to give the file above; null or empty
        /// for a single-file package.
        /// </summary>
        public List<DownloadVolumeInfo> volumes { get; set; }
    }

    // 分卷压缩包的单个分卷
    public class DownloadVolumeInfo
    {
        public int index { get; set; }
        public string name { get; set; }
        /// <summary>
        /// Size and hash here cover this one volume, separate from the whole-file size and sha256
        /// in DownloadFileInfo.
        /// </summary>
        public long size { get; set; }
        public string sha256 { get; set; }
    }

    // VFS (FSS) 清单：fss-quickstore-manifest.json
    public class FssManifest
    {
        public int schema { get; set; }
        public string product { get; set; }
        public FssCurrent current { get; set; }
        public Dictionary<string, FssCycle> cycles { get; set; }
    }

    public class FssCurrent
    {
        public string cycle { get; set; }
        public string rev { get; set; }     // ★ FSS 中是字符串 "002"
    }

    public class FssCycle
    {
        public List<FssRevision> revisions { get; set; }
    }

    public class FssRevision
    {
        /// <summary>
        /// A string like FssCurrent.rev, so leading zeros survive and the two can be compared as
        /// text; parsing to int would turn "002" into 2.
        /// </summary>
        public string rev { get; set; }
        public string url { get; set; }     // 下载包的直链
        public long size { get; set; }      // 大小
        public string sha256 { get; set; }  // 校验和
    }

    public class LoginPayload
    {
        public string username { get; set; }
        public string password { get; set; }
        public string login_type { get; set; }
    }

    public class WpLoginResponse
    {
        public bool success { get; set; }
        public string error { get; set; }
        public WpUserData data { get; set; }
    }

    public class WpUserData
    {
        public string user_login { get; set; }
        public string user_email { get; set; }

        public string user_registered { get; set; }
        /// <summary>
        /// Every user field is a string, dates and levels included, so any parsing happens at the
        /// point of use.
        /// </summary>
        public string vip_level { get; set; }
        public string vip_exp_date { get; set; }
        public string nickname { get; set; }
        public string first_name { get; set; }
        public string last_name { get; set; }
        public string description { get; set; }
        public string level { get; set; }
        public string custom_avatar { get; set; }
    }

    // ==========================================
// 用于 D 面板 JSON 解析绑定的模型
// ==========================================
public class RichTextItem
    {
        public string text { get; set; }
        /// <summary>
        /// An item built by the default constructor with these keys unset keeps these initializers:
        /// not bold, size 14, color "Gray".
        /// </summary>
        public bool bold { get; set; } = false;
        public int size { get; set; } = 14;
        public string color { get; set; } = "Gray";
    }

    public class AppInfoModel
    {
        /// <summary>
        /// Each list is an ordered run of styled text pieces.
        /// </summary>
        public System.Collections.Generic.List<RichTextItem> app_update_log { get; set; }
        public System.Collections.Generic.List<RichTextItem> about_info { get; set; }
    }

    public class BindApiPayload
    {
        public string action { get; set; }
        public string username { get; set; }
        public string password { get; set; }
        /// <summary>
        /// The main_ fields form a second credential set, separate from username and password, in
        /// the same body.
        /// </summary>
        public string main_user_login { get; set; }
        public string main_user_email { get; set; }
        public string main_password { get; set; }
    }

    public class BindApiResponse
    {
        public bool success { get; set; }
        public string message { get; set; }
        public bool is_bound { get; set; }
        public string main_site_user { get; set; }

        // 用于接收后端的会话数据
        public string session_id { get; set; }
        /// <summary>
        /// Session fields arrive in the same response as the bind status, so one reply can both
        /// report binding and open a session.
        /// </summary>
        public string user { get; set; }
        public string expire_at { get; set; }
    }

    public class NaipLoginResponse
    {
        public bool success { get; set; }
        public string user { get; set; }       // 换绑后的 WP 用户名
        public string expire_at { get; set; }   // 新会话过期时间
        public string message { get; set; }
        /// <summary>
        /// Typed as string, so any reason text deserializes; the listed values are not enforced
        /// here.
        /// </summary>
        public string reason { get; set; }       // 'not_bound' | 'vip_expired' | 'no_vip'
    }
}
