// Stand-in for the maker's Dalsalix.Zalvalor.Infrastructure library: the command handler contract and its response.
using System.Collections.Generic;
using System.Threading.Tasks;
using FluentValidation.Results;

namespace Dalsalix.Zalvalor.Infrastructure
{
    public interface ICommandHandler<TCommand, TResponse>
    {
        Task<TResponse> HandleAsync(TCommand command);
    }

    /// <summary>
    /// Errors by key; a response without errors is a success.
    /// </summary>
    public class CommandResponse
    {
        public CommandResponse()
        {
            Errors = new Dictionary<string, List<string>>();
        }

        public CommandResponse(ValidationResult validationResult) : this()
        {
            foreach (var failure in validationResult.Errors)
            {
                SetError(failure.PropertyName, failure.ErrorMessage);
            }
        }

        public Dictionary<string, List<string>> Errors { get; }

        public void SetError(string key, string message)
        {
            if (!Errors.TryGetValue(key, out var messages))
            {
                Errors[key] = messages = new List<string>();
            }
            messages.Add(message);
        }
    }
}
