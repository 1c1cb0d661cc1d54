/*
 * A WPF-bindable row for one template. Its data properties are plain, and a checkbox state raises
 * change notifications so a view can follow it.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace Ralsalio.Plugin
{
    public class TemplateViewModel : INotifyPropertyChanged
    {
        private bool _isChecked;

        public string? Id { get; set; }
        public string? Name { get; set; }
        public List<LayerStandard>? Layers { get; set; }
        public string? LayerCount { get; set; }
        public string? CreatedAtFormatted { get; set; }
        public bool IsPublic { get; set; }
        public string? TemplateGroupId { get; set; }
        public string? Folder { get; set; }
        public bool IsMaster { get; set; }

        /// <summary>
        /// Only this property raises PropertyChanged, so changes to the other properties after
        /// binding do not refresh the view.
        /// </summary>
        public bool IsChecked
        {
            get => _isChecked;
            set { _isChecked = value; OnPropertyChanged(nameof(IsChecked)); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged(string name)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
