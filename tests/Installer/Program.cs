// Instalador falso: um assembly .NET que o Mono consegue iniciar e que só avisa que foi iniciado
internal static class Program
{
    static void Main()
    {
        System.Console.WriteLine("Instalador de teste iniciado");
    }
}
