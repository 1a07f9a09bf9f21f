/*
 * Input and output shapes for rule categories; the output adds a parent id and a count of rules.
 */
using System.ComponentModel.DataAnnotations;
using BrameRix.Models;
using BrameRix.Security.Validation;

namespace BrameRix.Dtos.IDSRuleDtos;

public class CategoryInputDto
{
    public long Id { get; set; }

    /// <summary>
    /// The attribute requires the whole value to match, so only letters, digits and whitespace
    /// pass; null or empty values are not checked here.
    /// </summary>
    [RegularExpression("^[a-zA-Z0-9\\s]+$", ErrorMessage = "Category name can not contain special characters.")]
    public string? Name { get; set; }

    public string? Description { get; set; }
}

public class CategoryOutputDto
{
    public long Id { get; set; }

    public long? ParentCategoryId { get; set; }

    public string? Name { get; set; }

    public string? Description { get; set; }

    public long RulesCount { get; set; }
}
