namespace iDeal.Api.Data.Entity
{
    public class Question
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
    }
}
