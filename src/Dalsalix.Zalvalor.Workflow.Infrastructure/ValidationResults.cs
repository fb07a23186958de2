/*
 * Builds FluentValidation results holding exactly one failure, or none for success, which makes
 * IsValid false or true; the Task-returning helpers wrap an already finished result so async
 * callers can await it.
 */
using FluentValidation.Results;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.Workflow.Infrastructure
{
    public static class ValidationResults
    {
        public static ValidationResult Create(string property, string message)
        {
            var validationFailure = new ValidationFailure(property, message);
            return new ValidationResult(new List<ValidationFailure>() { validationFailure });
        }

        public static ValidationResult Create(string property, string[] errorMessages)
        {
            // Null or empty messages fall back to "An error has occured"; otherwise only the first
            // message is kept.
            string message = errorMessages != null && errorMessages.Any() ? errorMessages.First() : "An error has occured";
            return Create(property, message);
        }

        public static Task<ValidationResult> CreateEmpty()
        {
            return Task.FromResult(new ValidationResult());
        }

        public static Task<ValidationResult> CreateDeciderPropertyEmpty(string deciderPropertyName)
        {
            var validationResult = Create(deciderPropertyName, $"{deciderPropertyName} cannot be null or empty");
            return Task.FromResult(validationResult);
        }

        public static Task<ValidationResult> CreateDeciderPropertyValueInvalid(string deciderPropertyName, params StateBase[] actionStates)
        {
            // States are listed by Value: for Decision with Success and Failed the message is
            // "Decision value must be SUCCESS or FAILED".
            var actionStatesInline = string.Join(" or ", actionStates.Select(a => a.Value));
            var validationResult = Create(deciderPropertyName, $"{deciderPropertyName} value must be {actionStatesInline}");
            return Task.FromResult(validationResult);
        }
    }
}
