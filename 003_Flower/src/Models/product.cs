namespace Flower.Models
{
    using System;
    using System.Collections.Generic;
    
    public partial class product
    {
        public int productId { get; set; }
        public string productName { get; set; }
        public decimal productCost { get; set; }
        public string FileName { get; set; }
        public int ImageSize { get; set; }
        public byte[] ImageData { get; set; }
    }
}
