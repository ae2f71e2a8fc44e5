namespace Dalmerix.Studio;

using Avalonia.Controls;
using Avalonia.Interactivity;
using System.IO.Compression;

/// <summary>Bắt lỗi chưa xử lý: tự lưu bản vẽ, ghi tệp báo lỗi và báo cho người dùng.</summary>
public static class CrashReport
{
	private static Func<MainWindow> win;
	private static int inHandler;
	internal static bool TestMode; // dùng cho kiểm thử: không mở hộp thoại
	internal static string LastDialog; // ghi lại hộp thoại đáng lẽ mở khi lỗi

	public static void Install(Func<MainWindow> getWindow)
	{
		win = getWindow;
		// A false result from OnUiError leaves the exception unhandled, so Avalonia's own failure
		// path takes over.
		Avalonia.Threading.Dispatcher.UIThread.UnhandledException += (s, e) =>
		{
			e.Handled = OnUiError(e.Exception);
		};
		AppDomain.CurrentDomain.UnhandledException += (s, e) =>
			OnFatal("luồng nền", e.ExceptionObject as Exception);
		System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, e) =>
		{
			// Task errors are recorded as non-fatal, so they never write the crash flag file or
			// autosave.
			Record("Task", e.Exception, false);
			// Marking the exception observed stops the runtime from escalating it further.
			e.SetObserved();
		};
		EditController.ErrorHook = (where, ex) => LogCaught(where, ex);
	}

	internal static void AttachForTest(Func<MainWindow> getWindow) => win = getWindow;

	public static string VersionText()
	{
		string v = null;
		try
		{
			v = typeof(MainWindow).Assembly.GetCustomAttributes(
					typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
				.OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
				.FirstOrDefault()?.InformationalVersion;
		}
		catch
		{
		}

		if (string.IsNullOrEmpty(v))
			return "bản dựng thử";
		int p = v.IndexOf('+');
		// Keeps the '+' and the 7 characters after it. For example, "1.2.0+abcdef123456" becomes
		// "1.2.0+abcdef1". Strings with a shorter suffix are left whole.
		if (p > 0 && v.Length > p + 8)
			v = v.Substring(0, p + 8);
		return v + " (Avalonia)";
	}

	public static string MachineInfo()
	{
		var sb = new System.Text.StringBuilder();
		sb.AppendLine("Lorlefen " + VersionText() + " — "
			+ System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture
			+ ", .NET " + Environment.Version);
		sb.AppendLine(System.Runtime.InteropServices.RuntimeInformation.OSDescription
			+ ", " + Environment.ProcessorCount + " nhân, máy " + Environment.MachineName);
		try
		{
			var p = System.Diagnostics.Process.GetCurrentProcess();
			sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture,
				"Bộ nhớ: đang dùng {0:0} MB, đỉnh {1:0} MB; chạy được {2:0.0} phút",
				p.WorkingSet64 / 1048576.0, p.PeakWorkingSet64 / 1048576.0,
				(DateTime.Now - started).TotalMinutes));
		}
		catch
		{
		}

		try
		{
			var w = win?.Invoke();
			// Screens chỉ đọc được trên luồng UI; báo lỗi từ luồng nền thì bỏ qua phần này
			var s = w != null && Avalonia.Threading.Dispatcher.UIThread.CheckAccess()
				? w.Screens.Primary
				: null;
			if (s != null)
				sb.AppendLine("Màn hình: " + s.Bounds.Width + " × " + s.Bounds.Height
					+ " điểm ảnh, tỉ lệ " + s.Scaling.ToString(
						System.Globalization.CultureInfo.InvariantCulture)
					+ ", ngôn ngữ " + System.Globalization.CultureInfo.CurrentUICulture.Name);
		}
		catch
		{
		}

		return sb.ToString();
	}

	private static string SessionInfo()
	{
		var sb = new System.Text.StringBuilder();
		try
		{
			var w = win?.Invoke();
			if (w == null)
				return "";
			// Model/Windows là dữ liệu UI: đọc trên luồng UI, không thì đứt khi đang vẽ
			Func<string> read = () =>
			{
				var t = new System.Text.StringBuilder();
				foreach (var d in w.Tabs)
				{
					int n = 0;
					try
					{
						n = d.Doc.Entities.Count();
					}
					catch
					{
					}

					t.AppendLine("Bản vẽ: " + d.Name +
						(string.IsNullOrEmpty(d.Path) ? " (chưa lưu)" : " — " + d.Path) +
						", " + n + " đối tượng Model" +
						(d.Ed != null && d.Ed.Modified ? ", ĐANG SỬA" : ""));
				}

				t.AppendLine("Dòng nhắc: " + (w.Ctl != null ? w.Ctl.Prompt : ""));
				t.AppendLine("--- 60 dòng lệnh gần nhất ---");
				// Math.Max keeps Skip at 0 when the history holds fewer than 60 lines.
				foreach (var l in w.History.Skip(Math.Max(0, w.History.Count - 60)))
					t.AppendLine(l);
				return t.ToString();
			};
			if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
				sb.Append(read());
			else
			{
				var job = Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(read);
				// Luồng UI kẹt thì bỏ phần phiên, báo lỗi vẫn được ghi
				if (job.GetTask().Wait(TimeSpan.FromSeconds(3)))
					sb.Append(job.GetTask().Result);
				else
					sb.AppendLine("(luồng giao diện không trả lời)");
			}
		}
		catch (Exception e)
		{
			sb.AppendLine("(không đọc được phiên làm việc: " + e.Message + ")");
		}

		return sb.ToString();
	}

	private static readonly List<DateTime> recent = new();
	private static readonly DateTime started = DateTime.Now;
	public static string Dir = System.IO.Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
		"DalmerixStudio", "loi");

	/// <summary>Ghi một file báo lỗi (gồm môi trường + phiên + chi tiết lỗi). Trả lại đường dẫn.</summary>
	public static string Record(string where, Exception ex, bool fatal)
	{
		try
		{
			System.IO.Directory.CreateDirectory(Dir);
			// The millisecond timestamp keeps names unique for reports written in the same second.
			// It also makes name order match time order, which Prune relies on.
			string file = System.IO.Path.Combine(Dir,
				"loi_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff",
					System.Globalization.CultureInfo.InvariantCulture) + ".txt");
			var sb = new System.Text.StringBuilder();
			sb.AppendLine("BÁO LỖI LORLEFEN — " + DateTime.Now.ToString("HH:mm:ss dd/MM/yyyy")
				+ " — lỗi " + where + (fatal ? " (Lorlefen bị đóng)" : ""));
			sb.Append(MachineInfo());
			sb.AppendLine();
			sb.Append(SessionInfo());
			sb.AppendLine();
			sb.AppendLine("--- Chi tiết lỗi ---");
			sb.AppendLine(ex != null ? ex.ToString() : "(không có thông tin lỗi)");
			System.IO.File.WriteAllText(file, sb.ToString(),
				new System.Text.UTF8Encoding(true));
			// Only fatal reports leave a flag file holding the report path. NoticeLastCrash reads
			// it on the next start.
			if (fatal)
				System.IO.File.WriteAllText(System.IO.Path.Combine(Dir, "chua_bao.txt"),
					file, new System.Text.UTF8Encoding(false));
			// Pruning runs after the write, so the new report counts among the 30 kept.
			Prune();
			return file;
		}
		catch
		{
			return null;
		}
	}

	private static void Prune()
	{
		// Dọn tệp cũ cũng là I/O → nuốt lỗi như mọi chỗ
		try
		{
			// "loi_2*" matches timestamped reports only, so the command logs are never pruned.
			// Sorting names descending puts the newest first, and everything past 30 is deleted.
			foreach (string f in System.IO.Directory.GetFiles(Dir, "loi_2*.txt")
				.OrderByDescending(x => x).Skip(30))
				System.IO.File.Delete(f);
		}
		catch
		{
		}
	}

	/// <summary>Lỗi bị nuốt (một lệnh hỏng): ghi vào nhật ký lệnh để BAOLOI gói kèm.</summary>
	public static void LogCaught(string where, Exception ex)
	{
		// Nothing is logged until a window getter is attached.
		if (win == null)
			return;
		try
		{
			System.IO.Directory.CreateDirectory(Dir);
			string log = System.IO.Path.Combine(Dir, "loi_lenh.log");
			// Nhật ký quá 1 MB thì chuyển sang tệp cũ, giữ lại một bản trước đó
			var li = new System.IO.FileInfo(log);
			// Above 1 MB the log is moved to the old-log name, replacing any earlier old log. Only
			// one generation is kept.
			if (li.Exists && li.Length > 1048576)
				System.IO.File.Move(log, System.IO.Path.Combine(Dir, "loi_lenh_cu.log"),
					true);
			System.IO.File.AppendAllText(log,
				DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " | " + where + " | "
					+ ex?.GetType().Name + ": " + ex?.Message + Environment.NewLine +
				string.Join(Environment.NewLine,
					(ex?.StackTrace ?? "").Split('\n').Take(6).Select(x => "    " + x.Trim()))
					+ Environment.NewLine,
				new System.Text.UTF8Encoding(false));
		}
		catch
		{
		}
	}

	internal static bool OnUiError(Exception ex)
	{
		// ViewOnlyException là chủ ý, không phải lỗi: không mở hộp thoại, không ghi báo lỗi
		if (ex is ViewOnlyException || ex?.InnerException is ViewOnlyException)
			return true; // cả khi bị bọc trong ngoại lệ khác
		// Re-entry returns true, so an error raised while the handler itself runs is swallowed
		// instead of recursing.
		if (Interlocked.Exchange(ref inHandler, 1) == 1)
			return true; // lỗi phát sinh trong chính hộp thoại: chặn vòng lặp
		try
		{
			var now = DateTime.Now;
			recent.Add(now);
			// Errors older than 15 seconds fall out of the list. Four within that window count as
			// a loop.
			recent.RemoveAll(t => (now - t).TotalSeconds > 15); // 4 lỗi/15 giây = một vòng lặp hỏng
			bool loop = recent.Count >= 4;
			int saved = SaveAll();
			// A loop is recorded as fatal, so the flag file exists before the process exits.
			string file = Record("giao diện", ex, loop);
			if (loop && TestMode)
			{
				LastDialog = "đóng Lorlefen (lỗi lặp)";
				return true;
			}

			if (loop)
			{
				// Lỗi lặp: báo một lần cho người dùng đọc rồi đóng Lorlefen
				try
				{
					var owner = win?.Invoke();
					Dlg.Msg("Lorlefen gặp lỗi lặp lại liên tục nên sẽ đóng lại.\n\n"
						+ (saved > 0
							? "Đã tự lưu " + saved + " bản vẽ đang sửa — mở lại Lorlefen sẽ được hỏi khôi phục.\n\n"
							: "")
						+ "Báo lỗi: " + file,
						"Lorlefen — lỗi", owner, DlgIcon.Error);
				}
				catch
				{
				}
				// Exit code 2 marks a shutdown caused by looping errors.
				Environment.Exit(2);
			}

			ShowErrorDialog(ex, file, saved);
			return true;
		}
		catch
		{
			// Any failure inside the handler reports the error as unhandled.
			return false;
		}
		finally
		{
			Interlocked.Exchange(ref inHandler, 0);
		}
	}

	private static void OnFatal(string where, Exception ex)
	{
		int saved = 0;
		try
		{
			if (!Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
			{
				// From a background thread, autosave runs on the UI thread, waiting at most 8
				// seconds. On timeout, saved stays 0.
				var job = Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(SaveAll).GetTask();
				if (job.Wait(TimeSpan.FromSeconds(8)))
					saved = job.Result;
			}
			else
				saved = SaveAll();
		}
		catch
		{
		}

		Record(where + (saved > 0 ? ", đã tự lưu " + saved + " bản vẽ" : ""), ex, true);
	}

	private static int SaveAll()
	{
		try
		{
			var w = win?.Invoke();
			// Autosave is skipped when NoClosePrompt is set, and then 0 drawings are reported as
			// saved.
			return w != null && !w.NoClosePrompt ? w.AutoSaveNow(true) : 0;
		}
		catch
		{
			return 0;
		}
	}

	private static void ShowErrorDialog(Exception ex, string file, int saved)
	{
		if (TestMode)
		{
			LastDialog = "Lorlefen vừa gặp lỗi: " + ex?.Message + " | tự lưu " + saved
				+ " | " + file;
			return;
		}

		var owner = win?.Invoke();
		var dlg = new AvaDialog { Title = Lang.T("Lorlefen gặp lỗi"), SizeToContent = Avalonia.Controls.SizeToContent.WidthAndHeight, CanResize = false };
		var st = new StackPanel { Margin = new Avalonia.Thickness(14), Width = 520 };
		st.Children.Add(new TextBlock
		{
			Text = Lang.T("Lorlefen vừa gặp lỗi: ") + (ex?.Message ?? "?"), TextWrapping = Avalonia.Media.TextWrapping.Wrap,
			FontWeight = Avalonia.Media.FontWeight.SemiBold
		});
		st.Children.Add(new TextBlock
		{
			Text = Lang.T((saved > 0 ? "Đã tự lưu bản khôi phục " + saved + " bản vẽ đang sửa. " : "")
				+ "Có thể làm việc tiếp, nên LƯU bản vẽ ngay. Nếu lỗi lặp lại: gửi tệp báo lỗi (hoặc lệnh BAOLOI) cho người phát triển."),
			TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Avalonia.Thickness(0, 8)
		});
		st.Children.Add(new TextBlock
		{
			Text = Lang.T("Báo lỗi: ") + (file ?? Lang.T("(không ghi được)")), TextWrapping = Avalonia.Media.TextWrapping.Wrap,
			Foreground = DlgUi.Dim
		});
		var copy = DlgUi.Btn("Chép báo lỗi", false);
		var open = DlgUi.Btn("Mở thư mục", false);
		var ok = DlgUi.Btn("Làm việc tiếp", true, true);
		ok.Name = "ok";
		copy.Click += (s, e) =>
		{
			try
			{
				// If the report file is missing, the raw exception text is copied instead.
				string txt = file != null && System.IO.File.Exists(file)
					? System.IO.File.ReadAllText(file)
					: (ex?.ToString() ?? "");
				Dlg.SetClipText(txt);
				copy.Content = Lang.T("Đã chép");
			}
			catch
			{
			}
		};
		open.Click += (s, e) => OpenFolder(file);
		ok.Click += (s, e) => dlg.Close();
		st.Children.Add(DlgUi.Bar(copy, open, ok));
		dlg.Content = st;
		Dlg.ShowModal(dlg, owner);
	}

	private static void OpenFolder(string file)
	{
		try
		{
			if (file != null && System.IO.File.Exists(file))
				Dlg.Reveal(file);
			else
			{
				// Không tạo được tệp lỗi (đĩa đầy/thiếu quyền) thì vẫn mở THƯ MỤC:
				// người dùng vẫn phải lấy được nhật ký lệnh
				System.IO.Directory.CreateDirectory(Dir);
				Dlg.Open(Dir);
			}
		}
		catch
		{
		}
	}

	/// <summary>Lần chạy trước bị đóng do lỗi: báo chỗ ghi báo lỗi và hỏi mở thư mục.</summary>
	public static void NoticeLastCrash(Avalonia.Controls.Window owner)
	{
		try
		{
			string flag = System.IO.Path.Combine(Dir, "chua_bao.txt");
			if (!System.IO.File.Exists(flag))
				return;
			string file = System.IO.File.ReadAllText(flag).Trim();
			// The flag is deleted before the report is checked, so the notice is shown at most
			// once per crash.
			System.IO.File.Delete(flag);
			if (!System.IO.File.Exists(file))
				return; // tệp báo lỗi không còn
			if (Dlg.Ask(Lang.T("Lần trước Lorlefen bị đóng do lỗi. Báo lỗi đã ghi tại:") + "\n" + file
					+ "\n\n" + Lang.T("Gửi tệp này (hoặc gõ lệnh BAOLOI để đóng gói báo lỗi) cho người phát triển giúp sửa nhanh.") + "\n\n" + Lang.T("Mở thư mục báo lỗi?"),
				Lang.T("Lorlefen — báo lỗi lần trước"), owner, DlgIcon.Question, true))
				OpenFolder(file);
		}
		catch
		{
		}
	}

	/// <summary>Gói đồ để gửi (lệnh BAOLOI), sau khi người dùng đã viết mô tả: mô tả + báo
	/// lỗi + ảnh màn hình (nếu có) + máy/phiên + bản vẽ.
	/// dwgCopy/screenshot là tệp đã sao chép sẵn. Trả lại đường dẫn.</summary>
	public static string Pack(string describe, string zipPath, string dwgCopy,
		string screenshot = null)
	{
		System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(zipPath));
		// An existing archive is deleted first, because Create mode needs a new file.
		if (System.IO.File.Exists(zipPath))
			System.IO.File.Delete(zipPath);
		using (var z = System.IO.Compression.ZipFile.Open(zipPath,
			System.IO.Compression.ZipArchiveMode.Create))
		{
			Action<string, string> txt = (name, s) =>
			{
				using (var o = new System.IO.StreamWriter(z.CreateEntry(name).Open(),
					new System.Text.UTF8Encoding(true)))
					o.Write(s);
			};
			txt("mo_ta.txt", (describe ?? "").Trim() + Environment.NewLine);
			txt("may_va_phien.txt", MachineInfo() + Environment.NewLine + SessionInfo());
			// Chỉ gói báo lỗi trong một tuần gần nhất
			if (System.IO.Directory.Exists(Dir))
				foreach (string f in System.IO.Directory.GetFiles(Dir).Where(
					x => (DateTime.Now - System.IO.File.GetLastWriteTime(x)).TotalDays <= 7
						&& !x.EndsWith("chua_bao.txt")))
				{
					// A file that cannot be added is skipped, so the rest of the package is still
					// written.
					try
					{
						z.CreateEntryFromFile(f, "loi/" + System.IO.Path.GetFileName(f));
					}
					catch
					{
					}
				}
			if (dwgCopy != null && System.IO.File.Exists(dwgCopy))
				z.CreateEntryFromFile(dwgCopy, "banve/" + System.IO.Path.GetFileName(dwgCopy),
					System.IO.Compression.CompressionLevel.Optimal);
			// Ảnh PNG đã nén sẵn: không nén lại cho nhanh
			if (screenshot != null && System.IO.File.Exists(screenshot))
				z.CreateEntryFromFile(screenshot, "manhinh.png",
					System.IO.Compression.CompressionLevel.NoCompression);
		}

		// Không tự dọn ở đây: tệp gói còn phải gửi đi.
		return zipPath;
	}
}
