namespace SimpleProvHelper
{
    /// <summary>
    /// Hilfstyp für den Hersteller-portablen Umgang mit Zone-Strukturen
    /// </summary>
    public enum Hosting { Primary = 0, Secondary}
}
