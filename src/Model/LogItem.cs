namespace SolsaRel.Model {
    /// <summary>
    /// Entry of a probe's log list.
    /// </summary>
    public class LogItem {
    }
}
