/*
 * Contract for running an already executed activity again and returning its validation outcome.
 */
using FluentValidation.Results;
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.Workflow.Domain
{
	public interface IWorkflowReExecutor
	{
		Task<ValidationResult> ReExecute();
	}
}
