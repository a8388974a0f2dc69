namespace PriveRa.Online.Models
{
    public enum ActivityStatus
    {
        /// <summary>
        /// Same value as Store.Open, the stub server's open status.
        /// </summary>
        ToDo = 5
    }
}
