/*
 * Builds estimate lines (DtLine) for the structure and, when kt is set, for the architecture,
 * appending them to lines and passing tab and miss through to each row lookup. In the by-storey
 * mode, each column copy is counted once, and its quantities and steel go to the storey named by
 * its own tang. Other members are taken per storey from the inserts inside that storey's outline,
 * and members still unplaced are added afterwards. Architectural quantities are read inside an
 * editor Begin/End pair and merged into lines that match on part, title and unit. The returned
 * text is a status or error message, and it is null when kt is false.
 */
using System.Globalization;
using ACadSharp.Entities;
using TorvoLia;

namespace Dalmerix.Studio;

public static partial class ScriptCmds
{
	/// <summary>Tổng hợp khối lượng dự toán kết cấu, kèm kiến trúc khi có yêu cầu.</summary>
	private static string EstimateCollect(ScriptCtx c, Project prj, List<Storey> sts,
		bool byStorey, bool kt, PelroroMuc.Table tab, List<DtLine> lines, HashSet<string> miss)
	{
		if (byStorey)
		{
			// Only inserts of blocks named with the DALMERIX_ prefix take part; column and
			// non-column blocks are split further by colBlk.
			List<Insert> inss = c.Doc.Entities.OfType<Insert>().Where(i => i.Block != null
				&& i.Block.Name.StartsWith("DALMERIX_", StringComparison.OrdinalIgnoreCase)).ToList();
			Func<Insert, Storey?> at = i => sts.FirstOrDefault(t => t.Contains(i.InsertPoint.X, i.InsertPoint.Y));
			HashSet<string> colBlk = new(prj.Items.Where(i => i.Type == "cot").Select(Acad.BlockName), StringComparer.OrdinalIgnoreCase);
			HashSet<Entity> keep = new(ReferenceEqualityComparer.Instance);
			// Column inserts are grouped by block name and by their offset from the storey origin,
			// rounded to 50-unit cells, so the same column drawn on several storey plans falls
			// into one group. Inserts outside every storey are keyed by their handle, so they are
			// never merged.
			foreach (var m in inss.Where(i => colBlk.Contains(i.Block!.Name))
				.Select(i => new { I = i, T = at(i) })
				.GroupBy(x => x.I.Block!.Name.ToUpperInvariant() + "|" + (x.T == null ? "?" + x.I.Handle.ToString("X")
					: Math.Round((x.I.InsertPoint.X - x.T.Ox) / 50d).ToString(KIC) + "|" + Math.Round((x.I.InsertPoint.Y - x.T.Oy) / 50d).ToString(KIC))))
			{
				// From each group, the copy on the lowest storey is kept, and an insert outside
				// every storey is taken only if its group has no other copy.
				keep.Add(m.OrderBy(x => x.T == null ? double.MaxValue : x.T.Elev).First().I);
			}
			Dictionary<Storey, List<Tuple<string, DtDet>>> colAt = [];
			List<Tuple<string, DtDet>> colLoose = [];
			// Routes a column line to the storey named by tang; when EstStorey finds none, the
			// line is set aside for the "outside storey" part.
			Action<string?, string, DtDet> emitCol = (tang, key, det) =>
			{
				Storey? ca = EstStorey(sts, tang);
				if (ca == null) { colLoose.Add(Tuple.Create(key, det)); return; }
				if (!colAt.TryGetValue(ca, out List<Tuple<string, DtDet>>? lc)) { colAt[ca] = lc = []; }
				lc.Add(Tuple.Create(key, det));
			};
			if (keep.Count > 0)
			{
				bool oldSplit = ColShop.Split;
				// Split is switched on only while the column models are built, and the finally
				// block restores the previous value even if KcModels throws.
				ColShop.Split = true;
				try
				{
					foreach (QModel cm in KcModels(c, prj, "Than", keep))
					{
						foreach (QSec sec in cm.Secs)
						{
							foreach (QLine line in sec.Lines.Where(l => l.Gr.It.Type == "cot"))
							{
								double?[]? dimsC = line.Pt.Dims;
								// The first three dims, when present, fill D, R and C in order; a
								// shorter or null array leaves the rest null.
								emitCol(line.Pt.Tang, sec.Code, new DtDet { Name = Defs.Label[line.Gr.It.Type] + " " + line.Gr.Label + ": " + line.Pt.Name,
									N = line.N, D = dimsC == null || dimsC.Length < 1 ? null : dimsC[0], R = dimsC != null && dimsC.Length > 1 ? dimsC[1] : null,
									C = dimsC != null && dimsC.Length > 2 ? dimsC[2] : null, Q = line.T });
							}
						}
						foreach (QGroup g in cm.Gs.Where(q => q.It.Type == "cot"))
						{
							string grp = BodyCalc.SteelGroup(g.It.Type);
							// Steel bars are summed per tang and steel key; bars with zero count
							// or length are dropped.
							foreach (IGrouping<string, TorvoLia.Bar> sg in g.R.Bars.Where(b => b.N > 0 && b.Len > 0).GroupBy(b => b.Tang + "|" + PelroroMuc.SteelKey(grp, b.D)))
							{
								string? t2 = sg.First().Tang;
								emitCol(t2, PelroroMuc.SteelKey(grp, sg.First().D), new DtDet {
									Name = Defs.Label[g.It.Type] + " " + g.Label + (t2 == null ? "" : " " + t2.ToLower(CultureInfo.CurrentCulture)) + ": thép Ø" + string.Join(", Ø", sg.Select(b => b.D).Distinct().OrderBy(v => v)) + " — " + g.N + " CK × " + sg.Sum(b => b.KgPer).ToString("0.00", KIC) + " kg",
									Q = sg.Sum(b => b.KgPer * g.N) });
							}
						}
					}
				}
				finally
				{
					ColShop.Split = oldSplit;
				}
			}
			HashSet<string?> placed = [];
			foreach (Storey t in sts)
			{
				string part = EstPart(t);
				// The price tier for each storey comes from its elevation.
				int r = PelroroMuc.Tier(tab, t.Elev);
				if (colAt.TryGetValue(t, out List<Tuple<string, DtDet>>? lc)) { foreach (Tuple<string, DtDet> e in lc) { DuToanCmds.Add(lines, tab, part, e.Item1, r, miss, e.Item2); } }
				HashSet<Entity> colB = new(inss.Where(i => !colBlk.Contains(i.Block!.Name) && t.Contains(i.InsertPoint.X, i.InsertPoint.Y)),
					ReferenceEqualityComparer.Instance);
				// A storey with no non-column inserts adds only its column lines.
				if (colB.Count == 0) { continue; }
				foreach (QModel cm in KcModels(c, prj, "TatCa", colB))
				{
					KcTakeEstimate(lines, tab, part, cm, r, miss);
					foreach (QGroup e in cm.Gs)
					{
						// Ids of non-column members taken here are recorded so the later pass over
						// all models does not count them again.
						if (e.It.Type != "cot") { placed.Add(e.It.Id); }
					}
				}
			}
			foreach (Tuple<string, DtDet> e in colLoose)
			{
				// Columns with no matching storey use tier 1.
				DuToanCmds.Add(lines, tab, "KẾT CẤU — CỘT NGOÀI VÙNG TẦNG", e.Item1, 1, miss, e.Item2);
			}
			HashSet<string> meta = KcCad.DetailItems(c.Doc.Entities);
			foreach (QModel cm in KcModels(c, prj, "TatCa", null))
			{
				foreach (QGroup g in cm.Gs.Where(q => q.It.Type != "cot" && q.It.Id != "_giaodam"
					&& !placed.Contains(q.It.Id)).ToList())
				{
					string? t = g.It.TS("tang");
					Storey? owner = EstStorey(sts, t);
					// A member with no storey is kept only if the drawing lists its id as a detail
					// item; any other unplaced member is skipped.
					if (owner == null && !meta.Contains(g.It.Id)) { continue; }
					placed.Add(g.It.Id);
					KcTakeGroup(lines, tab, owner == null ? "KẾT CẤU — CẤU KIỆN CHƯA ĐẶT TRÊN MẶT BẰNG (theo số lượng nhập)" : EstPart(owner), cm, g, owner == null ? 1 : PelroroMuc.Tier(tab, owner.Elev), miss);
				}
			}
		}
		else
		{
			foreach (QModel cm in KcModels(c, prj, "TatCa", null))
			{
				KcTakeEstimate(lines, tab, "PHẦN KẾT CẤU", cm, 1, miss);
			}
		}
		// Errors from the earthworks step are reported through ErrorHook and do not stop the
		// estimate.
		try { KcEarthworks(c, prj, sts, byStorey, tab, lines, miss); }
		catch (Exception ea) { EditController.ErrorHook?.Invoke("DUTOAN đất móng", ea); }
		int ktKt = 0;
		string? err = null;
		if (kt)
		{
			KtDg.Data? dK = null;
			int defKt = 0;
			c.Ed.Begin("Khối lượng kiến trúc cho KLDT");
			try
			{
				AdoptCopiesRun(c.Ed);
				KtKl.Ctx ctx = new(c.Doc);
				ctx.Dups = KtKl.DuplicatePlans(ctx);
				try { dK = KtDg.All(ctx, c.Ed); }
				catch (KtQty.Fail e) { err = "Không lấy được khối lượng kiến trúc (" + e.Message + ") — xuất riêng bằng KLKT."; }
				if (dK != null) { try { defKt = KtDgExtra.Defaults(ctx, dK, Storeys.Get(prj), GroundSlab(c, prj)); } catch (Exception ed) { EditController.ErrorHook?.Invoke("DUTOAN mặc định KT", ed); } }
			}
			finally
			{
				c.Ed.End();
			}
			if (dK != null)
			{
				List<Storey> stAll = Storeys.Get(prj);
				List<string> stOrd = stAll.OrderBy(t => t.Elev).Select(t => t.Name.ToUpper(CultureInfo.CurrentCulture)).ToList();
				foreach (KtXlsx.Item it in KtDg.XlsxItems(dK.Secs, s => KtDg.StoreyLabel(stAll, s.Storey))
					.Select((x, i) => new { x, i })
					.OrderBy(q => { int k = stOrd.IndexOf((q.x.Storey ?? "").ToUpper(CultureInfo.CurrentCulture)); return k < 0 ? int.MaxValue : k; })
					.ThenBy(q => q.x.Order).ThenBy(q => q.i).Select(q => q.x).ToList())
				{
					foreach (string title in KtWorkTitles(it.Title))
					{
					string part = "KIẾN TRÚC — " + (string.IsNullOrEmpty(it.Storey) || it.Storey == "-" ? "TOÀN NHÀ" : it.Storey.ToUpper(CultureInfo.CurrentCulture));
					Storey? ownerKt = stAll.FirstOrDefault(t => t.Name.ToUpper(CultureInfo.CurrentCulture) == (it.Storey ?? "").ToUpper(CultureInfo.CurrentCulture));
					DmRow? rk = KtCodeRow(tab, title, ownerKt == null ? 1 : PelroroMuc.Tier(tab, ownerKt.Elev));
					string u = DtUnit(it.Unit), wk = rk == null ? "" : DtUnit(rk.Unit);
					double kk = 1;
					// Match "cao 3.3" / "cao 3,3"
					System.Text.RegularExpressions.Match mWallH = System.Text.RegularExpressions.Regex.Match(title, @"\bcao (\d+(?:[.,]\d+)?)");
					// A norm unit with a leading multiplier matches after the digits are stripped;
					// for example, "100m2" against "m2" keeps "100m2" and the row's K.
					if (wk != "" && System.Text.RegularExpressions.Regex.Replace(wk, "^\\d+\\s*", "") == u) { u = wk; kk = rk!.K; }
					else if (wk == "m2" && u == "m" && mWallH.Success)
					{
						// A length in m priced by an m2 norm is converted using the height in the
						// title; for example "cao 3300" with K = 1 gives 3.3, and "cao 3.3",
						// read in metres because of its decimal part, also gives 3.3.
						double hv = double.Parse(mWallH.Groups[1].Value.Replace(',', '.'), KIC);
						u = "m2"; kk = (mWallH.Groups[1].Value.IndexOfAny(new[] { '.', ',' }) >= 0 ? hv : hv / 1000) * rk!.K;
					}
					else if (wk != "" && wk != u) { rk = new DmRow { Code = "", Name = rk!.Name, Unit = u, K = 1 }; }
					// Items with the same part, title and unit add their details to one line, and
					// ktKt counts only new lines.
					DtLine? ln = lines.FirstOrDefault(x => x.Part == part && x.Name == title && x.Unit == u);
					if (ln == null) { ln = new DtLine { Part = part, Code = rk?.Code ?? "", Name = title, Unit = u, K = kk }; lines.Add(ln); ktKt++; }
					foreach (KtXlsx.Line sx in it.Lines)
					{
						// N takes the item's K only when the line has no direct quantity Kl.
						ln.Det.Add(new DtDet { Name = sx.Name, N = sx.Kl.HasValue ? null : sx.K, D = sx.D, R = sx.R, C = sx.C, Q = KtXlsx.Value(sx) });
					}
					}
				}
			}
			// Any earlier error message is kept; otherwise the text reports the count of new work
			// lines, or says that no architectural quantities were found.
			err ??= ktKt > 0 ? "Kiến trúc: " + ktKt + " công việc" + (defKt > 0 ? " (có " + defKt + " mục MẶC ĐỊNH cho phần chưa gán TSON / TNGOAI / LSAN / OPLEN — xem dòng diễn giải \"mặc định\")" : "") + "." : "Kiến trúc: chưa có khối lượng (GCAO tường / cửa, TSON, TNGOAI, LSAN, TRAN, OPLEN).";
		}
		return err!;
	}
}
