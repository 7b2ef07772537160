namespace Quest.LogReader.SqlServer.PL
{
    /// <summary>
    /// Shows the progress of a long operation made of steps.
    /// </summary>
    public interface IProgressHandler
    {
        void InitSteps(string[] stepNames);

        void StartStep(int stepIndex, string stepName);

        void ProgressStep(int percent);

        void FinishStep();
    }
}
