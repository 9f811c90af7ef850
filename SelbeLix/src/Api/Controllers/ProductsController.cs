/*
 * Keeps products in a static in-memory list shared by all requests and locks it for each read and
 * write. Product ids stay unique: add refuses a taken id with 409 Conflict, and update replaces
 * the whole stored product or refuses an unknown id with 404.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web.Http;
using SelbeLix.ApiClient.DataContracts;

namespace SelbeLix.Api.Controllers
{
    public class ProductsController : ApiController
    {
        public static List<Product> products = new List<Product>();

        [HttpGet]
        public List<Product> GetProducts()
        {
            lock (products)
            {
                // Returns a copy, so callers cannot change the shared list outside the lock.
                return products.ToList();
            }
        }

        [HttpPost]
        public void AddProduct(Product product)
        {
            if (product == null)
            {
                throw new ArgumentNullException("product", "Product cannot be null");
            }

            lock (products)
            {
                // A product id is taken once; adding it again is refused.
                if (products.Any(p => p.ProductId == product.ProductId))
                {
                    throw new HttpResponseException(HttpStatusCode.Conflict);
                }
                products.Add(product);
            }
        }

        [HttpPut]
        public void UpdateProduct(Product product)
        {
            if (product == null)
            {
                throw new ArgumentNullException("product", "Product cannot be null");
            }

            lock (products)
            {
                int index = products.FindIndex(p => p.ProductId == product.ProductId);
                if (index < 0)
                {
                    throw new HttpResponseException(HttpStatusCode.NotFound);
                }
                // The new object takes the old one's place, so list order stays the same.
                products[index] = product;
            }
        }
    }
}
