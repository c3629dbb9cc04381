using System.Windows;
using RecoilOptimizer.ViewModels;

namespace RecoilOptimizer.Views.Dialogs
{
    /// <summary>
    /// Confirmación con el tema de la app antes de cerrar mientras una optimización sigue en curso.
    /// DialogResult = true confirma el cierre; false (o Esc) lo cancela.
    /// </summary>
    public partial class ThemedCloseConfirmDialog : Window
    {
        public ThemedCloseConfirmDialog()
        {
            InitializeComponent();
            Loaded += (_, _) => ApplyTexts();
        }

        private void ApplyTexts()
        {
            // El idioma se toma del MainViewModel de la ventana dueña (ES por defecto).
            bool isEs = (Owner?.DataContext as MainViewModel)?.CurrentLanguage != "EN";
            Title = isEs ? "Optimización en curso" : "Optimization in progress";
            TitleText.Text = isEs ? "⚠️ Hay una optimización en curso" : "⚠️ An optimization is still running";
            MessageText.Text = isEs
                ? "Cerrar ahora puede dejar cambios a medio aplicar en el registro, los servicios o los controladores. ¿Deseas cerrar Recoil Optimizer de todos modos?"
                : "Closing now may leave registry, service or driver changes half-applied. Do you want to close Recoil Optimizer anyway?";
            CancelButton.Content = isEs ? "Seguir optimizando" : "Keep running";
            ConfirmButton.Content = isEs ? "Cerrar de todos modos" : "Close anyway";
        }

        private void ConfirmButton_Click(object sender, RoutedEventArgs e) => DialogResult = true;

        private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
