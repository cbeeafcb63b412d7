namespace Flower.Models
{
    using System;
    using System.Collections.Generic;
    
    public partial class customer
    {
        public int customerId { get; set; }
        public string customerName { get; set; }
        public string cellNo { get; set; }
        public string address { get; set; }
        public string email { get; set; }
        public string userName { get; set; }
        public string passWord { get; set; }
    }
}
