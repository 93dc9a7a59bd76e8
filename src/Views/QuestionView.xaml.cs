/*
 * Shows one question with its number, text and optional description. Each answer button raises
 * AnswerSelected with that button's answer value, and the back button raises BackRequested. The
 * control does no navigation itself; its host decides where each answer or back press leads.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using EasyDiskDiag.Models;

namespace EasyDiskDiag.Views
{
    public partial class QuestionView : UserControl
    {
        public event Action? BackRequested;
        public event Action<string>? AnswerSelected;

        /// <summary>
        /// YesNo questions get はい and いいえ, which answer "YES" and "NO". SingleSelect questions get
        /// one button per option in SortOrder, which answers the option's Id.
        /// </summary>
        public QuestionView(QuestionDefinition question, int displayNumber)
        {
            InitializeComponent();

            // A displayNumber of 3 and a title X give "Q3. X"; the number comes from the caller,
            // not from the question.
            txtTitle.Text = $"Q{displayNumber}. {question.Title}";
            txtText.Text = question.Text;
            txtDescription.Text = question.Description;
            // Only a null description hides the block; an empty string still leaves it visible,
            // just empty.
            txtDescription.Visibility = question.Description == null
                ? Visibility.Collapsed
                : Visibility.Visible;

            if (question.SelectionMode == QuestionSelectionMode.YesNo)
            {
                AddAnswerButton("はい", "YES");
                AddAnswerButton("いいえ", "NO");
            }
            else
            {
                foreach (var option in question.Options.OrderBy(x => x.SortOrder))
                {
                    AddAnswerButton(option.Label, option.Id);
                }
            }
        }

        private void AddAnswerButton(string label, string answer)
        {
            var button = new Button
            {
                Content = label,
                MinWidth = 200,
                Margin = new Thickness(0, 0, 0, 8),
                Padding = new Thickness(16, 6, 16, 6),
                HorizontalAlignment = HorizontalAlignment.Left
            };

            // Each call has its own answer parameter for the lambda to capture, so every button
            // reports the value it was built with.
            button.Click += (s, e) => AnswerSelected?.Invoke(answer);
            answerPanel.Children.Add(button);
        }

        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            BackRequested?.Invoke();
        }
    }
}
