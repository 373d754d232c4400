/*
 * Pairs a question's numeric id with its name, which defaults to empty.
 */
namespace iDeal.Api.Common.DTO
{
    public class QuestionDto
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;

    }
}
