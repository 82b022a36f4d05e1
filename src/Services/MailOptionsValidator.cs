using Microsoft.Extensions.Options;

namespace FENVOZO.Infrastructure.Services;

[OptionsValidator]
public partial class MailOptionsValidator : IValidateOptions<MailOptions>;
