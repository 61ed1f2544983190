namespace qualavex.agent.net.patches.model
{
    /// <summary>
    /// One line of the patcher's message list.
    /// </summary>
    public class PathesModel
    {
        public string DisplayMessage { get; set; }
    }
}
