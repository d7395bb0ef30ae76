/*
 * The metadata of a template package that ValidationContext carries for the main rules and the
 * extension pack's additional rules. No member of it is read yet.
 */
namespace Torvirix.CDAValidation.TemplateManager
{
    public class Template
    {
    }
}
