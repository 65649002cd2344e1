/*
 * Turns message keys into fixed Chinese interface strings through two static dictionaries: one for
 * web-account login, one for backup management. Both lookups return the key itself when it is
 * absent. LNG.Format runs string.Format on the looked-up text with the given arguments.
 */
using System.Collections.Generic;

namespace RalvoRio
{
    /// <summary>
    /// 网页账号登录用的提示文字。界面只有中文，一张表即可；表里没有的键原样返回，
    /// 以便漏写的键在界面上一眼可见。
    /// </summary>
    internal static class LNG
    {
        private static readonly Dictionary<string, string> Texts = new Dictionary<string, string>
        {
            { "TokenError",      "请输入用户名和密码" },
            { "LoggingIn",       "正在登录..." },
            { "ServerTimeout",   "服务器响应超时，请稍后重试" },
            // 调用方在后面直接拼接服务器返回的原文
            { "ServerRejected",  "服务器拒绝: " },
            { "LoginFailed",     "登录失败: {0}" },
            { "AutoLoginFailed", "自动登录失败: {0}" },
        };

        public static string Get(string key) => Texts.TryGetValue(key, out var text) ? text : key;

        /// <summary>
        /// Example: Format("LoginFailed", "timeout") fills {0} and yields the failure text followed
        /// by "timeout". An unknown key becomes the format string itself.
        /// </summary>
        public static string Format(string key, params object[] args) => string.Format(Get(key), args);
    }

    /// <summary>
    /// 备份管理页的提示文字，规则同 LNG：缺失的键原样返回。
    /// </summary>
    internal static class I18n
    {
        private static readonly Dictionary<string, string> Texts = new Dictionary<string, string>
        {
            { "Backup_DeleteTargetError",  "无法确定要删除的备份" },
            { "Backup_DeleteSuccess",      "备份已删除" },
            { "Backup_DeleteFailed",       "删除备份失败，文件不存在或被占用" },
            { "Backup_DeleteException",    "删除备份时发生异常" },
            { "Backup_DeleteAllSuccess",   "已清空全部备份" },
            // 调用方会在后面拼接 ": 错误原因"
            { "Backup_DeleteAllFailed",    "删除全部备份失败" },
            { "Backup_DeleteAllException", "删除全部备份时发生异常" },
        };

        /// <summary>
        /// Lookup is case-sensitive, because the dictionary uses the default string comparer.
        /// </summary>
        public static string GetString(string key) => Texts.TryGetValue(key, out var text) ? text : key;
    }
}
