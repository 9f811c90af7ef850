/*
 * Copies a Product's five fields into a page model once, at construction; later changes to either
 * object do not reach the other.
 */
using System;
using SelbeLix.ApiClient.DataContracts;

namespace SelbeLix.WAP.AzureConnect.AdminExtension.Models
{
    /// <summary>
    /// A product as the products page lists it.
    /// </summary>
    public class ProductModel
    {
        /// <summary>
        /// A null product throws NullReferenceException here.
        /// </summary>
        public ProductModel(Product product)
        {
            ProductId = product.ProductId;
            ProductName = product.ProductName;
            ProductPrice = product.ProductPrice;
            ExpiryDate = product.ExpiryDate;
            NumberOfUnits = product.NumberOfUnits;
        }

        public int ProductId { get; set; }

        public string ProductName { get; set; }

        public double ProductPrice { get; set; }

        public DateTime ExpiryDate { get; set; }

        public int NumberOfUnits { get; set; }
    }
}
