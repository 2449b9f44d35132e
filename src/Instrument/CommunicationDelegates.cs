/*
 * Delegates for SCPI command handling and server-stopped notification.
 */
namespace SolsaRel.Instrument {
    public delegate void ScpiCommandHandler(ScpiCommandItem ci, object parameters);

    public delegate void ServerStoppedListener(object sender);
}
