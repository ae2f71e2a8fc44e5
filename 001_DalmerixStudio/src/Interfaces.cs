/*
 * Declares three contracts: a dialog and clipboard host, a progress display that receives a
 * Progress.Scope root, and a surface that returns integer samples at 3D points.
 */
namespace Dalmerix.Studio {
    public interface IDlgHost {
        bool HasUi { get; }
        bool PickOpen(FilePick p, object owner);
        bool PickSave(FilePick p, object owner);
        string PickFolder(string title, string initialDir, object owner);
        /// <summary>
        /// The result is bool?, so callers must handle null as a third outcome besides true and
        /// false; def has the same nullable type.
        /// </summary>
        bool? Message(string text, string caption, int buttons, DlgIcon icon, bool? def, object owner);
        bool? ShowModal(object dialog, object owner);
        void Show(object dialog, object owner);
        string ClipText();
        bool SetClipText(string s);
        bool Open(string target, int kind);
    }

    public interface IProgressUi {
        void Update(Progress.Scope root);
        void Pause(Progress.Scope root);
        void Close(Progress.Scope root);
    }

    public interface ISurface {
        bool Plain { get; }
        int BaseRgb { get; }
        int MeanRgb { get; }
        double MinPeriod { get; }
        int Sample(double x, double y, double z, int axis);
        /// <summary>
        /// Takes Sample's arguments plus pxMm.
        /// </summary>
        int SampleLod(double x, double y, double z, int axis, double pxMm);
    }
}
