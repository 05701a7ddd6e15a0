namespace Garvovex.Sense.LEF
{
    /// <summary>
    /// One FEATURE line of a licence file: its id and the dates it starts and stops ("yyyy-MM-dd").
    /// </summary>
    public class LEFFeature
    {
        public string Name { get; set; }
        public string Start { get; set; }
        public string End { get; set; }
    }
}
