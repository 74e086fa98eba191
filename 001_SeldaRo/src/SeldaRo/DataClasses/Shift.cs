using System;

namespace SeldaRo.DataClasses
{
    /// <summary>
    /// One shift of the box office; it stays open while closedOn is null.
    /// </summary>
    public class Shift
    {
        public long id;
        public DateTime createdOn = DateTime.Now;
        public DateTime? closedOn;
    }
}
