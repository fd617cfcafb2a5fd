// Stand-in for the company's servers, for running and testing the totem without them: it issues
// tokens, serves the people with their templates and photos, records punches and lists the
// RELEASES, all from a data folder. It is not the real service.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace TotemJornada.Stubs;

public sealed class ServidorSimulado
{
    private readonly string PastaDados;
    private readonly ConcurrentDictionary<string, string> Tokens = new();
    private readonly ConcurrentDictionary<string, string> TokensIntegracao = new();

    public ServidorSimulado(string pPastaDados)
    {
        PastaDados = pPastaDados;
    }

    /// <summary>
    /// Each punch recorded, as the person's record and the time it came in.
    /// </summary>
    public ConcurrentQueue<(JsonNode Pessoa, DateTime Horario)> Batidas { get; } = new();

    public static void Main(string[] pArgs)
    {
        var aPastaDados = pArgs.Length > 0 ? pArgs[0] : Path.Combine(AppContext.BaseDirectory, "dados");
        new ServidorSimulado(aPastaDados).Criar(pArgs.Length > 1 ? pArgs[1] : "http://localhost:5080").Run();
    }

    public WebApplication Criar(string pUrl)
    {
        var aApp = WebApplication.CreateBuilder().Build();
        aApp.Urls.Add(pUrl);

        aApp.MapPost("/token", async (HttpRequest pRequest) =>
        {
            var aForm = await pRequest.ReadFormAsync();
            if (aForm["grant_type"] != "password" || !UsuarioValido(aForm["username"], aForm["password"]))
                return Results.BadRequest(new { error = "invalid_grant", error_description = "Usuário ou senha inválidos." });
            return Results.Ok(new { access_token = NovoToken(Tokens, aForm["username"]), token_type = "bearer", expires_in = 86400 });
        });

        aApp.MapGet("/api/biometrias", (HttpRequest pRequest, string pNumeroSerial) =>
        {
            if (!Tokens.ContainsKey(Token(pRequest)) || string.IsNullOrEmpty(pNumeroSerial))
                return Results.Unauthorized();
            var aPessoas = Pessoas();
            var aFotos = $"{pRequest.Scheme}://{pRequest.Host}/fotos/";
            foreach (var aPessoa in aPessoas)
            {
                foreach (var aCampo in new[] { "FotoPessoa", "FotoEmpresa" })
                {
                    var aFoto = (string)aPessoa[aCampo];
                    aPessoa[aCampo] = string.IsNullOrEmpty(aFoto) ? aFoto : aFotos + aFoto;
                }
            }
            return Results.Text(aPessoas.ToJsonString(), "application/json");
        });

        aApp.MapGet("/fotos/{pNome}", (string pNome) =>
        {
            var aArquivo = Path.GetFullPath(Path.Combine(PastaDados, "fotos", Path.GetFileName(pNome)));
            return File.Exists(aArquivo) ? Results.File(aArquivo, "image/png") : Results.NotFound();
        });

        aApp.MapPost("/api/integracao/token", async (HttpRequest pRequest) =>
        {
            var aForm = await pRequest.ReadFormAsync();
            string aUsuario = aForm["username"];
            return UsuarioValido(aUsuario, aForm["password"])
                ? Results.Ok(new { user = aUsuario, token = NovoToken(TokensIntegracao, aUsuario) })
                : Results.Json(new { user = aUsuario, token = (string)null }, statusCode: 401);
        });

        aApp.MapPost("/api/integracao/batida", async (HttpRequest pRequest) =>
        {
            if (!TokensIntegracao.ContainsKey(Token(pRequest)))
                return Erro("Authorization", "Token inválido.", 401);
            var aBatida = await JsonNode.ParseAsync(pRequest.Body);
            var aPessoa = Pessoas().FirstOrDefault(p => (int)p["IdPessoa"] == (int?)aBatida?["IdPessoa"] &&
                                                        (int)p["IdBiometria"] == (int?)aBatida?["IdBiometria"]);
            if (aPessoa is null)
                return Erro("IdPessoa", "Pessoa não encontrada.", 404);
            var aHorario = DateTime.Now;
            Batidas.Enqueue((aPessoa, aHorario));
            return Results.Ok(new { Success = true, Data = $"{aPessoa["Nome"]}, batida registrada às {aHorario:HH:mm:ss}." });
        });

        aApp.MapGet("/releases/RELEASES", () => Results.Text(File.ReadAllText(Path.Combine(PastaDados, "RELEASES"))));
        return aApp;
    }

    private JsonArray Pessoas()
    {
        return JsonNode.Parse(File.ReadAllText(Path.Combine(PastaDados, "pessoas.json"))).AsArray();
    }

    private bool UsuarioValido(string pUsuario, string pSenha)
    {
        return JsonNode.Parse(File.ReadAllText(Path.Combine(PastaDados, "usuarios.json"))).AsArray()
            .Any(p => (string)p["Usuario"] == pUsuario && (string)p["Senha"] == pSenha);
    }

    private static string NovoToken(ConcurrentDictionary<string, string> pTokens, string pUsuario)
    {
        var aToken = Guid.NewGuid().ToString("N");
        pTokens[aToken] = pUsuario;
        return aToken;
    }

    private static string Token(HttpRequest pRequest)
    {
        var aAutorizacao = pRequest.Headers.Authorization.ToString();
        return aAutorizacao.StartsWith("Bearer ") ? aAutorizacao.Substring(7).Trim() : "";
    }

    private static IResult Erro(string pChave, string pMensagem, int pStatus)
    {
        return Results.Json(new { Success = false, Errors = new[] { new { Key = pChave, Value = pMensagem } } }, statusCode: pStatus);
    }
}
