namespace MassTransit;

using System.Text;


/// <summary>
/// Formats names in kebab case: "SubmitOrder" becomes "submit-order".
/// </summary>
public class KebabCaseEndpointNameFormatter
{
    public static readonly KebabCaseEndpointNameFormatter Instance = new();

    public string SanitizeName(string name)
    {
        var builder = new StringBuilder(name.Length + 8);

        for (var i = 0; i < name.Length; i++)
        {
            var c = name[i];
            if (char.IsUpper(c))
            {
                // A word starts at an upper-case letter that follows a lower-case letter or digit, or
                // that ends a run of capitals followed by a lower-case letter ("HTTPServer").
                var startsWord = i > 0 && (char.IsLower(name[i - 1]) || char.IsDigit(name[i - 1])
                    || char.IsUpper(name[i - 1]) && i + 1 < name.Length && char.IsLower(name[i + 1]));
                if (startsWord && builder.Length > 0 && builder[^1] != '-')
                    builder.Append('-');

                builder.Append(char.ToLowerInvariant(c));
            }
            else
                builder.Append(c);
        }

        return builder.ToString();
    }
}
