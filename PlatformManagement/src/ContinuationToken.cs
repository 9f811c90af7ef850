/// <summary>
/// Holds the partition key and row key that a paged table query resumes from. Two tokens are equal
/// when both keys match, and a null key hashes like an empty one.
/// </summary>
public class ContinuationToken
{
    public string PartitionKey { get; set; }
    public string RowKey { get; set; }

    public override bool Equals(object obj)
    {
        ContinuationToken other = obj as ContinuationToken;
        if (other == null)
        {
            return false;
        }
        return PartitionKey == other.PartitionKey && RowKey == other.RowKey;
    }

    public override int GetHashCode()
    {
        return (PartitionKey ?? "").GetHashCode() + (RowKey ?? "").GetHashCode();
    }
}
