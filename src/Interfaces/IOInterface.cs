/*
 * Text command I/O used by the SCPI instrument to reach a device.
 */
namespace SolsaRel.Interfaces {
    public interface IOInterface {
        string Query(string cmd);
        string Read();
        void Write(string cmd);
    }
}
