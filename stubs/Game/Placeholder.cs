namespace PlaceholderGame { }
