/*
 * Supplies every text the control panel shows through methods that choose between two literals by
 * one static flag. The flag starts false, so the Chinese text is returned until the first Change.
 * Texts are methods rather than constants so that each read reflects the current flag. Controls
 * whose Text was set earlier, as the dialogs do once in InitializeComponent, keep that text until
 * it is read and assigned again.
 */
namespace CALVELIO
{
    /// <summary>
    /// The control panel's texts in Chinese (the default, as the designer shows them) and
    /// English; Change toggles between them.
    /// </summary>
    public static class Language
    {
        /// <summary>
        /// The only state here, shared by every text method; Change flips it and T reads it.
        /// </summary>
        static bool english = false;

        /// <summary>
        /// Both literals are evaluated on every call and the flag only picks which one is returned.
        /// </summary>
        static string T(string chinese, string en)
        {
            return english ? en : chinese;
        }

        public static void Change()
        {
            // Each call inverts the flag, so two calls bring back the starting language.
            english = !english;
        }

        /// <summary>
        /// The name of the other language, shown on the toggle.
        /// </summary>
        public static string ChangeName
        {
            // Reads the flag inverted: while Chinese is active it returns the English label, and
            // the other way round, naming the language a toggle would switch to.
            get { return english ? "中文" : "En"; }
        }

        public static string MainForm_Title(bool enabled)
        {
            // The prefix is the same in both languages; only the monitoring-state suffix is
            // translated, chosen first by enabled and then by the language flag.
            return "talneria - DotNet" + (enabled ? T(" (监控已启用)", " (monitoring on)") : T(" (监控未启用)", " (monitoring off)"));
        }

        public static string MainForm_IIS() { return T("监控", "Monitor"); }
        public static string MainForm_Config() { return T("配置", "Settings"); }
        public static string MainForm_Start() { return T("启用监控", "Enable monitoring"); }
        public static string MainForm_Stop() { return T("禁用监控", "Disable monitoring"); }
        /// <summary>
        /// Returns the same text in both languages without going through T.
        /// </summary>
        public static string MainForm_License() { return "license key"; }
        public static string MainForm_Loglevel() { return T("日志级别", "Log level"); }
        public static string MainForm_LogSize() { return T("日志文件大小(MB)", "Log file size (MB)"); }
        public static string MainForm_LogNum() { return T("日志文件数量", "Log file count"); }
        public static string MainForm_Assembly() { return T("*用户代码", "*User code"); }
        public static string MainForm_MustRestart() { return T("重启IIS或WCF服务后才能生效", "Applies after IIS or WCF restarts"); }
        public static string MainForm_WCF() { return T("监控的WCF服务", "WCF services"); }
        public static string MainForm_HotCode() { return T("*热点代码", "*Hot code"); }
        public static string MainForm_Audit() { return T("审计模式(打印数据日志)", "Audit mode (log the data sent)"); }
        public static string MainForm_SSL() { return T("使用SSL通讯", "Use SSL"); }
        public static string MainForm_Learning() { return T("采集热点代码", "Learn hot code"); }
        public static string MainForm_Learning_cancel() { return T("已取消采集热点代码", "Hot-code learning cancelled"); }
        public static string MainForm_UserCode() { return T("采集用户代码", "User code"); }
        public static string Uninstall_Hint() { return T("请先禁用监控", "Disable monitoring first"); }
        public static string Reinstall_Hint() { return T("监控正在运行，重新安装将停止监控并清除配置，是否继续？", "Monitoring is running. Reinstalling stops it and clears the settings. Continue?"); }
        public static string InputBox_OK() { return T("确定", "OK"); }
        public static string Apply() { return T("应用", "Apply"); }
        public static string Cancel() { return T("取消", "Cancel"); }
        public static string DelTitle() { return T("删除", "Delete"); }
        /// <summary>
        /// The {0} is filled by string.Format with the item's name. The other texts with {0} (file
        /// read error, method count, learning end) work the same way, so both literals of each must
        /// keep the placeholder.
        /// </summary>
        public static string DelHint() { return T("确定删除 {0} 吗？", "Delete {0}?"); }

        public static string UserCode_Title() { return T("用户代码", "User code"); }
        public static string UserCode_Add() { return T("+ 新增", "+ Add"); }
        public static string UserCode_Del() { return T("- 删除", "- Delete"); }
        public static string UserCode_CustomTabName() { return T("手动添加", "Added by hand"); }
        public static string UserCode_CustomInputHint() { return T("手动添加", "Add by hand"); }
        /// <summary>
        /// Describes the same pattern as the format error below; changing one literal without the
        /// others would make the hints disagree.
        /// </summary>
        public static string UserCode_Note() { return T("格式: 程序集/命名空间.类::方法", "Format: Assembly/Namespace.Type::Method"); }
        public static string UserCode_InputFormatCheckHint() { return T("格式错误，应为: 程序集/命名空间.类::方法", "Wrong format; expected Assembly/Namespace.Type::Method"); }
        public static string UserCode_InputHasExceptionalCheckHint() { return T("输入含有非法字符", "The input has characters that are not allowed"); }
        public static string UserCode_ReadFileExceptionHint() { return T("读取文件出错: {0}", "Could not read the file: {0}"); }
        public static string UserCode_OverCountHint() { return T("最多只能选择 {0} 个方法", "At most {0} methods can be chosen"); }
        public static string UserCode_DoNotFindUserCodeHint() { return T("没有找到用户代码", "No user code found"); }
        public static string UserCode_CreateHint() { return T("请访问应用后稍候，探针将生成用户代码列表", "Visit the application and wait: the agent writes the user-code list"); }
        public static string UserCode_StartProfilerHint() { return T("请先启用监控", "Enable monitoring first"); }

        public static string UserProcess_Title() { return T("指定监控的WCF服务", "WCF services"); }
        public static string UserProcess_WCF() { return T("WCF服务名称", "WCF service name"); }
        public static string UserService_Title() { return T("新增WCF服务", "Add a WCF service"); }

        public static string Learning_Title() { return T("采集热点代码", "Learn hot code"); }
        public static string Learning_Minutes() { return T("采集时长(分钟)", "Learning time (minutes)"); }
        /// <summary>
        /// The {0} receives an end time that the caller has already formatted, as Learning does
        /// with its own date pattern.
        /// </summary>
        public static string Learning_Until() { return T("采集热点代码至 {0}", "Learning hot code until {0}"); }
    }
}
