/*
 * Defines the product record the API client exchanges; data-contract serialization writes its five
 * members as XML elements in the namespace set on the class, and the Order values fix their
 * sequence, so renumbering or renaming a member changes the wire format.
 */
using System;
using System.Runtime.Serialization;

namespace SelbeLix.ApiClient.DataContracts
{
    [DataContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public sealed class Product
    {
        /// <summary>
        /// Setters store values unchecked, so negative prices or unit counts pass through as given.
        /// </summary>
        int productId;
        string productName;
        double productPrice;
        DateTime expiryDate;
        int numberOfUnits;

        [DataMember(Order = 1)]
        public int ProductId
        {
            get { return productId; }
            set { productId = value; }
        }

        [DataMember(Order = 2)]
        public string ProductName
        {
            get { return productName; }
            set { productName = value; }
        }

        [DataMember(Order = 3)]
        public double ProductPrice
        {
            get { return productPrice; }
            set { productPrice = value; }
        }

        [DataMember(Order = 4)]
        public DateTime ExpiryDate
        {
            get { return expiryDate; }
            set { expiryDate = value; }
        }

        [DataMember(Order = 5)]
        public int NumberOfUnits
        {
            get { return numberOfUnits; }
            set { numberOfUnits = value; }
        }
    }
}
