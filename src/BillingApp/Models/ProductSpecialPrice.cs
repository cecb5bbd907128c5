namespace BillingApp.Models
{
    /// <summary>
    /// One price for a product under one special price type.
    /// </summary>
    public class ProductSpecialPrice
    {
        public int Id { get; set; }
        public int ProductId { get; set; }
        public int SpecialPriceTypeId { get; set; }  // This is the special_price_type_id from DB
        public decimal Price { get; set; }
    }
}
