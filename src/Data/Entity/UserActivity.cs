/*
 * Holds one activity entry. DTC is the only DateTime; Id is an integer, and the other fields are
 * text.
 */
using System;

namespace iDeal.Api.Data.Entity
{
    public class UserActivity
    {
        public int Id { get; set; }
        public string Details { get; set; } = string.Empty;
        public DateTime DTC { get; set; }
        public string? UpdatedBy { get; set; }
        public string? UpdatedFor { get; set; }
        public string? Comment { get; set; }
        public string? Extra1 { get; set; }
    }
}
