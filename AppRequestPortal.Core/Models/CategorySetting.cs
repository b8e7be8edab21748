/*
 * Pairs a category name with an optional display color and icon, keyed by an integer Id.
 */
namespace AppRequestPortal.Core.Models
{
    public class CategorySetting
    {
        public int Id { get; set; }
        public string CategoryName { get; set; } = string.Empty;
        public string? Color { get; set; }
        public string? Icon { get; set; }
    }
}
