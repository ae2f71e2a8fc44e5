/*
 * A plugin receives its LorlefenHost through the single Initialize method.
 */
namespace Dalmerix.Studio.Plugins {
    public interface ILorlefenPlugin {
        void Initialize(LorlefenHost host);
    }
}
