namespace jaltavex.Sources.Datas
{
    /// <summary>
    /// The client-origin service's answer: Result is false when no URL could be had.
    /// </summary>
    public class GetUrlResult
    {
        public bool Result { get; set; }

        public string Url { get; set; } = "";
    }
}
