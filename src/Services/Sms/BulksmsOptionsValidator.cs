using Microsoft.Extensions.Options;

namespace FENVOZO.Infrastructure.Services.Sms;

[OptionsValidator]
public partial class BulksmsOptionsValidator : IValidateOptions<BulksmsOptions>
{
}
