/*
 * An immutable value that pairs a pass flag with a status string, both set once at construction.
 */
namespace KSARS.Visuals
{
    internal readonly struct StartupValidation
    {
        public StartupValidation(bool passed, string status)
        {
            Passed = passed;
            Status = status;
        }

        public bool Passed { get; }

        public string Status { get; }
    }
}
