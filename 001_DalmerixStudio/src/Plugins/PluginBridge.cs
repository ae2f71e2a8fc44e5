namespace Dalmerix.Studio.Plugins;

/// <summary>Đánh dấu phương thức của plugin là một lệnh.</summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class LorlefenCommandAttribute : Attribute
{
    /// <summary>Tên lệnh.</summary>
    public LorlefenCommandAttribute(string name) => Name = name;
    /// <summary>
    /// Name is fixed when the attribute is constructed and cannot be changed afterwards.
    /// </summary>
    public string Name { get; }
    /// <summary>Nhãn hiển thị của lệnh.</summary>
    public string Label { get; set; }
    /// <summary>Alias cách nhau dấu phẩy.</summary>
    public string Aliases { get; set; }
}

/// <summary>Đánh dấu phương thức của plugin là một hàm Lisp mở rộng.</summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class LorlefenLispFunctionAttribute : Attribute
{
    /// <summary>Tên hàm.</summary>
    public LorlefenLispFunctionAttribute(string name) => Name = name;
    public string Name { get; }
}

/// <summary>Giao diện chương trình chủ cấp cho một plugin.</summary>
public sealed class LorlefenHost
{
    /// <summary>
    /// The loader's record for this plugin. Every registration is tied to it.
    /// </summary>
    internal readonly PluginLoader.Info P;
    internal LorlefenHost(PluginLoader.Info p) => P = p;
    /// <summary>
    /// A fixed string returned to plugins, whatever the host build.
    /// </summary>
    public string Version => "1.0";
    /// <summary>
    /// This is the path from the loader record for this plugin.
    /// </summary>
    public string PluginPath => P.Path;
    /// <summary>Đăng ký lệnh của plugin.</summary>
    public string RegisterCommand(string name, string label, string aliases,
        Func<ScriptCtx, IEnumerable<Ask>> run)
        => PluginLoader.AddCommand(P, name, label, aliases, run);
    /// <summary>Đăng ký hàm Lisp mở rộng; hàm nhận danh sách đối số và trả một object.</summary>
    public void RegisterLispFunction(string name, Func<List<object>, object> fn)
        => PluginLoader.AddLisp(P, name, fn);
}
