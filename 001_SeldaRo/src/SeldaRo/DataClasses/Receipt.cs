/*
 * A stored sale: its shift, its receipt number, its payment method and when it was made.
 */
using System;

namespace SeldaRo.DataClasses
{
    public class Receipt
    {
        public long id;
        public long shift_id;
        public long number;
        public string payment_method;
        public DateTime createdOn;
    }
}
