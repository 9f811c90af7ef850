using System.Globalization;

namespace AzureManagement.Storage
{
    public enum TableQueryValueType
    {
        String,
        Numeric
    }

    /// <summary>
    /// One condition of a table query's $filter, written as the fragment appended after the
    /// others, e.g. " and Role eq 'Web'" or " and Level le 3".
    /// </summary>
    public class TableStorageFilterCondition
    {
        public TableStorageFilterCondition(string propertyName, string value, string comparisonOperator, TableQueryValueType valueType, string joinOperator)
        {
            PropertyName = propertyName;
            Value = value;
            ComparisonOperator = comparisonOperator;
            ValueType = valueType;
            JoinOperator = joinOperator;
        }

        public string PropertyName { get; private set; }

        public string Value { get; private set; }

        public string ComparisonOperator { get; private set; }

        public TableQueryValueType ValueType { get; private set; }

        public string JoinOperator { get; private set; }

        /// <summary>
        /// Strings are quoted with inner quotes doubled; numbers stand bare.
        /// </summary>
        public override string ToString()
        {
            string value = ValueType == TableQueryValueType.String
                ? "'" + (Value ?? string.Empty).Replace("'", "''") + "'"
                : Value;
            return string.Format(CultureInfo.InvariantCulture, " {0} {1} {2} {3}", JoinOperator, PropertyName, ComparisonOperator, value);
        }
    }
}
