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
            AssertData = assertData;
        }

        public AssertBase AssertData { get; private set; }

        public abstract AssertResult Assert(object state);
    }
}
