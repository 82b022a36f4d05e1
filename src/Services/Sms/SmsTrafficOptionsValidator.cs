using Microsoft.Extensions.Options;
using System.ComponentModel.DataAnnotations;
namespace FENVOZO.Infrastructure.Services.Sms;

#pragma warning disable OPTIONS0001 // GenerateOptionsValidatorAttribute can be applied
[OptionsValidator]
public partial class SmsTrafficOptionsValidator : IValidateOptions<SmsTrafficOptions> { }
#pragma warning restore OPTIONS0001 // GenerateOptionsValidatorAttribute can be applied
