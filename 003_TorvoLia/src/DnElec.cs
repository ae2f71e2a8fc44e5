namespace TorvoLia
{
    /// <summary>Thiết kế điện nước: vị trí thiết bị điện gắn với thiết bị vệ sinh.</summary>
    public static class DnElec
    {
        /// <summary>Điểm nhắm treo bình nóng lạnh của phòng ri: trên tường sau của sen / bồn tắm dev
        /// (người gọi bám điểm này vào tường phòng).</summary>
        public static DnPt HeaterAim(DnFloor f, int ri, DnItem dev) => dev.Wall;
    }
}
