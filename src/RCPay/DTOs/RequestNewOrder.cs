/*
 * Builds the JSON line list for a new order from front-end order items. Items drops deleted
 * entries and turns each remaining one into an Item, which reads quantity, price and Meta from a
 * product, service or compound item. RequestNewOrder only wraps Items, so its body is a single
 * "lines" array. Data in the response types reuses Items through its parameterless constructor.
 */
using Resto.Front.Api.Data.Orders;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Resto.Front.Api;

namespace Get.Plugin.RCPay.Models.RCPay.DTOs
{
    public class Items
    {
        /// <summary>
        /// Leaves Lines null until deserialization fills it.
        /// </summary>
        public Items()
        {
        }

        public Items(IReadOnlyList<IOrderRootItem> items)
        {
            Lines = new List<Item>();
            foreach (var item in items.Where(i => !i.Deleted))
            {
                Lines.Add(new Item(item));
            }
        }
        [JsonProperty("lines")]
        public List<Item> Lines { get; set; }
    }

    public class Item
    {
        public Item()
        {
        }

        public Item(IOrderRootItem item)
        {
            Meta = new Meta();
            // An item of none of the three kinds leaves the Meta fields null and Quantity and
            // Price at zero.
            switch (item)
            {
                case IOrderProductItem p:
                    Quantity = (double)p.Amount;
                    // Line price adds the modifiers' sums to the product's own sum: ResultSum 300
                    // with modifiers of 20 and 30 gives 350, while Meta.Price keeps the unit
                    // price.
                    Price = p.ResultSum + p.AssignedModifiers.Sum(m => m.ResultSum);
                    Meta.CustomSku = p.Product.Number;
                    Meta.Name = p.Product.Name;
                    Meta.Price = p.Price;
                    break;
                case IOrderServiceItem s:
                    // Services are always sent as one unit.
                    Quantity = 1;
                    Price = s.ResultSum;
                    Meta.CustomSku = s.Service.Number;
                    Meta.Name = s.Service.Name;
                    Meta.Price = s.Price;
                    break;
                case IOrderCompoundItem c:
                    Quantity = (double)c.Amount;
                    // Only the primary component is priced and named; other components are not
                    // read.
                    Price = c.PrimaryComponent.ResultSum;
                    Meta.CustomSku = c.PrimaryComponent.Product.Number;
                    Meta.Name = c.PrimaryComponent.Product.Name;
                    Meta.Price = c.PrimaryComponent.Price;
                    break;
            }
        }
        [JsonProperty("meta")]
        public Meta Meta { get; set; }

        [JsonProperty("quantity")]
        public double Quantity { get; set; }

        [JsonProperty("price")]
        public decimal Price { get; set; }
    }

    public class Meta
    {
        [JsonProperty("custom_sku")]
        public string CustomSku { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("price")]
        public decimal Price { get; set; }
    }

    public class RequestNewOrder : Items
    {
        public RequestNewOrder(IReadOnlyList<IOrderRootItem> items) : base(items)
        {

        }
    }
}
