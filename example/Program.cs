System.Console.WriteLine("example placeholder");
