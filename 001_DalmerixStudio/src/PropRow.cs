using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace Dalmerix.Studio;

// Một dòng của bảng thuộc tính.
public sealed class PropRow { public string Group, Name, Value; public PropEdit? Edit; public List<string>? Choices; public Func<string, string?>? Set; public override string ToString() => $"{Group} | {Name} = {Value}"; }
