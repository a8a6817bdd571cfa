        private async void ShowAgreement_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new ContentDialog
            {
                Title = "Пользовательское соглашение LANDEVIO",
                Content = new ScrollViewer
                {
                    MaxHeight = 460,
                    Content = new TextBlock { Text = AgreementText, TextWrapping = TextWrapping.Wrap }
                },
                CloseButtonText = "Закрыть",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = this.Content.XamlRoot
            };
            await dialog.ShowAsync();
        }
