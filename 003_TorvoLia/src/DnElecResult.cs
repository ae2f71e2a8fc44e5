using System.Collections.Generic;

namespace TorvoLia
{
    /// <summary>Kết quả cấp điện: danh mục thiết bị + tủ + mạch + dây.</summary>
    public class DnElecResult
    {
        public DnFloor F;
        public List<DnDev> Devs = new List<DnDev>();
        /// <summary>
        /// One panel per result; wires name their circuit only by code.
        /// </summary>
        public DnPanel Panel;
        public List<DnWire> Wires = new List<DnWire>();
        public List<string> Notes = new List<string>();
    }
}
