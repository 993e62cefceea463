namespace monochrome
{
    /// <summary>
    /// One pass over the named settings of a preferences structure: a reader fills the values in,
    /// a writer stores them.
    /// </summary>
    public interface IPreferencesIO
    {
        void Process(ref string v, string name);
        void Process(ref bool v, string name);
        void Process(ref ColorDesc v, string name);
        void Process(ref int v, string name);
        void Process(ref PasswordRecord v, string name);
    }
}
