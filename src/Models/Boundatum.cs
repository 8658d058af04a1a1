namespace ObveRa.Common.ModelServices
{
    /// <summary>A bounded value taken from the model (e.g. a dimension of the linked instances).</summary>
    public class Boundatum
    {
        public string Name { get; set; }
    }
}
