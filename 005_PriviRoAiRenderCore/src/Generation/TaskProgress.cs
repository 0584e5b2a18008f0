/*
 * Holds a read-only snapshot of a generation task's id, state, optional progress value and
 * message, all fixed once by the constructor.
 */
namespace PriviRo.AiRender.Core.Generation
{
	public sealed class TaskProgress
	{
		readonly string _taskId;
		readonly GenerationTaskState _state;
		public TaskProgress(string taskId, GenerationTaskState state, double? progress01, string message) {
			_taskId = taskId;
			_state = state;
			// Stored as passed, with no range check; null stays null.
			Progress01 = progress01;
			Message = message;
		}

		public string TaskId => _taskId;

		public GenerationTaskState State => _state;

		public double? Progress01 { get; }

		public string Message { get; }
	}
}
