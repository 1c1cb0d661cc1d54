/*
 * Shows a titled window that walks through up to four named steps. It marks earlier steps done,
 * highlights the current one and widens a progress bar. Callers build it with the step names, call
 * SetStep for each step in order and then call Complete. Each call updates the visuals through the
 * window's Dispatcher and forces a render. It may also block the calling thread so that every
 * state stays on screen for at least MinDisplayMs.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Ralsalio.Plugin
{
    /// <summary>
    /// Step-based loading window showing progress through up to four steps.
    /// </summary>
    public partial class LoadingWindow : Window
    {
        /// <summary>
        /// Fixed four-slot arrays pairing each step's mark with its label; slot i of both arrays
        /// belongs to step i.
        /// </summary>
        private readonly TextBlock[] _stepIndicators;
        private readonly TextBlock[] _stepLabels;
        private readonly int _totalSteps;
        /// <summary>
        /// Index of the step last passed to SetStep; -1 means none yet, so the first SetStep marks
        /// nothing as done.
        /// </summary>
        private int _currentStep = -1;
        /// <summary>
        /// Time of the last SetStep; MinValue means nothing has been shown yet, which turns off the
        /// wait before the first step.
        /// </summary>
        private DateTime _shownAt = DateTime.MinValue;
        private const int MinDisplayMs = 180; // floor so trivial ops aren't invisible

        public LoadingWindow(string title, string[] steps)
        {
            InitializeComponent();
            titleText.Text = title;
            _totalSteps = steps.Length;

            _stepIndicators = new[] { markText1, markText2, markText3, markText4 };
            _stepLabels = new[] { labelText1, labelText2, labelText3, labelText4 };

            for (int i = 0; i < _stepIndicators.Length; i++)
            {
                if (i < steps.Length)
                    _stepLabels[i].Text = steps[i];
                else
                    ((StackPanel)_stepIndicators[i].Parent).Visibility = Visibility.Collapsed;
            }
        }

        public void SetStep(int stepIndex)
        {
            EnsureMinimumDisplayTime();
            Dispatcher.Invoke(new Action(() =>
            {
                // Uses the previous _currentStep before it is overwritten, so calling SetStep(2)
                // after SetStep(1) ticks steps 0 and 1.
                for (int i = 0; i <= _currentStep && i < _totalSteps; i++)
                {
                    _stepIndicators[i].Text = "✓";
                    _stepIndicators[i].Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#16A34A"));
                    _stepLabels[i].Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#64748B"));
                }

                _currentStep = stepIndex;

                // An index at or past the step count only advances _currentStep, leaving no step
                // highlighted and the bar unchanged.
                if (stepIndex < _totalSteps)
                {
                    _stepIndicators[stepIndex].Text = "●";
                    _stepIndicators[stepIndex].Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D04848"));
                    _stepLabels[stepIndex].Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E293B"));
                    _stepLabels[stepIndex].FontWeight = FontWeights.Medium;

                    // The fraction counts through the current step; for example, step index 1 of 4
                    // gives 0.5 and a bar width of 142.
                    double progress = (double)(stepIndex + 1) / _totalSteps;
                    progressBar.Width = 284.0 * progress;
                }
            }));
            ForceRepaint();
            // Stamped after the repaint so the minimum display time counts from when this step
            // actually became visible.
            _shownAt = DateTime.UtcNow;
        }

        public void Complete()
        {
            EnsureMinimumDisplayTime();
            Dispatcher.Invoke(new Action(() =>
            {
                for (int i = 0; i < _totalSteps; i++)
                {
                    _stepIndicators[i].Text = "✓";
                    _stepIndicators[i].Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#16A34A"));
                    _stepLabels[i].Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#64748B"));
                    _stepLabels[i].FontWeight = FontWeights.Normal;
                }
                progressBar.Width = 284.0;
            }));
            ForceRepaint();
            // Blocks the caller for 350 ms so the all-done state can be seen before Complete
            // returns.
            Thread.Sleep(350);
        }

        private void EnsureMinimumDisplayTime()
        {
            if (_shownAt == DateTime.MinValue) return;
            // For example, if the last step was shown 50 ms ago, the caller sleeps 130 ms to reach
            // the 180 ms floor.
            var elapsed = (int)(DateTime.UtcNow - _shownAt).TotalMilliseconds;
            if (elapsed < MinDisplayMs) Thread.Sleep(MinDisplayMs - elapsed);
        }

        private void ForceRepaint()
        {
            try
            {
                // Waiting on an empty action at Render priority lets queued work of that priority
                // or higher run first. Any failure is swallowed so that repainting never stops the
                // caller.
                Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() => { }));
            }
            catch { }
        }
    }
}
