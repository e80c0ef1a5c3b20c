/*
 * Plain data holder with four flags plus a code and message, both defaulting to empty.
 */
namespace SolteVan
{
    internal class UpdateResult
    {
        public bool Success;
        public bool AuthProblem;
        public bool Pending;
        public bool Skipped;
        public string Code = "";
        public string Message = "";
    }
}
