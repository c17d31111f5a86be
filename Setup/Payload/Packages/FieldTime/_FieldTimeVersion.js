var fieldTimeVersion = "1.0.0";
