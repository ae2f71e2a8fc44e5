using SkiaSharp;
using ACadSharp.Tables;

namespace Dalmerix.Studio;

public sealed partial class CadScene
{
    /// <summary>Số đếm của một lần dựng (đọc được, bỏ qua theo loại; các bộ đếm; diện tích vùng).</summary>
    sealed class StatSnapshot
    {
        public KeyValuePair<string, int>[] Read, Skipped;
        public int[] N;
        public double Area;
    }

    /// <summary>Phông của một đoạn MTEXT: mặt chữ TTF hoặc SHX, kiểu chữ, bảng mã cũ.</summary>
    sealed class MFace
    {
        public SKTypeface Face;
        public float CapK;
        public ShxFont Shx;
        public TextStyle St;
        public VnEnc Enc;
    }

    /// <summary>Định dạng đang áp trong MTEXT (\H \W \Q \T \F \C \L \O \K \A).</summary>
    sealed class MFmt
    {
        public double H, Wf = 1, Obl, Track = 1;
        public string Font;
        public bool Shx, Bold, Ital, U, O, K;
        public short Aci;
        public SKColor? Rgb;
        public int VA;
        public MFmt Clone() => (MFmt)MemberwiseClone();
        public bool Same(MFmt o) => H == o.H && Wf == o.Wf && Obl == o.Obl && Track == o.Track && Font == o.Font && Shx == o.Shx
            && Bold == o.Bold && Ital == o.Ital && U == o.U && O == o.O && K == o.K && Aci == o.Aci && Rgb == o.Rgb && VA == o.VA;
    }

    /// <summary>Một mẩu chữ MTEXT đã định dạng: chữ, khoảng trắng, tab hay phân số xếp chồng.</summary>
    sealed class MAtom
    {
        public string Text, Top, Bot;
        public char Stack;
        public bool Space, Tab;
        public MFmt F;
        public double W;
    }

    /// <summary>Định dạng đoạn (\p): thụt đầu dòng, lề trái/phải, giãn dòng, khoảng trước/sau, tab.</summary>
    sealed class MPara
    {
        public double I, L, R, SpF = 1, B, A;
        public char Sp;
        public double[] Tabs;
        public MPara Clone() => (MPara)MemberwiseClone();
    }

    /// <summary>Một lệnh vẽ đã dàn của MTEXT nhiều định dạng: một đoạn chữ hoặc một nét.</summary>
    sealed class ROp
    {
        public string S;
        public double X0, Y0, X1, Y1, H, Wf, Obl;
        public SKColor C;
        public bool UseCol, Line;
        public SKTypeface Face;
        public float CapK;
        public ShxFont Shx;
    }

    /// <summary>Bản dàn MTEXT đã tính cho một khóa (nội dung + tham số).</summary>
    sealed class RLay
    {
        public string Key;
        public List<ROp> Ops;
    }

    sealed class MLay
    {
    }

    /// <summary>Một ô của dung sai hình học: các đoạn chữ và mép trái / phải của mực.</summary>
    sealed class TolField
    {
        public string Raw;
        public readonly List<TolRun> Runs = new();
        public double InkL, InkR;
        public bool Empty => InkL > InkR;
    }

    /// <summary>Một đoạn của ô dung sai: chữ thường hay ký hiệu phông gdt, vị trí, mực, advance.</summary>
    sealed class TolRun
    {
        public string S;
        public bool Gdt, Ink;
        public double X, L, R, Adv;
    }

    /// <summary>Phần còn chờ dựng sau lần dựng theo khung nhìn (FromWindow → FinishRest).</summary>
    public sealed class Pending
    {
        public IList<ACadSharp.Entities.Entity> All;
        public List<ACadSharp.Entities.Entity> Rest;
        public int Shown, Total;
        public double BoxMs, BuildMs;
    }
}
