using SelbeLix.Data;

namespace AzureManagement.Asserts
{
    /// <summary>
    /// Runs one assert and returns its result.
    /// </summary>
    public abstract class AssertExecutorBase
    {
        protected AssertExecutorBase(AssertBase assertData)
        {
        }

        public abstract AssertResult Assert(object state);
    }
}
