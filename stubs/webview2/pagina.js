// Stand-in for the WebView2 renderer, not a browser: runs the page in jsdom, with its scripts, and
// gives it window.chrome.webview. Speaks to the WebView2 stand-in (Core.cs) in lines: in, the JSON
// that the app posts; out, "carregou", "falhou", "mensagem <JSON posted by the page>" and
// "texto <JSON string of the body's text>". The page's console goes to stderr.
// node pagina.js <url> [<virtual host> <folder>]
const fs = require("fs");
const path = require("path");
const readline = require("readline");
const { pathToFileURL, fileURLToPath } = require("url");
const { JSDOM, ResourceLoader, VirtualConsole } = require("jsdom");

const [url, host, pasta] = process.argv.slice(2);
const enviar = linha => process.stdout.write(linha + "\n");

// https://<host>/… comes from the mapped folder; a file: URL or a path from disk.
function arquivo(endereco) {
  const lido = new URL(endereco);
  if (lido.protocol === "file:") return fileURLToPath(lido);
  if (host && lido.hostname === host) return path.join(pasta, decodeURIComponent(lido.pathname));
  throw new Error("fora do alcance do stand-in: " + endereco);
}

class Arquivos extends ResourceLoader {
  fetch(endereco) {
    return fs.promises.readFile(arquivo(endereco));
  }
}

let window;
try {
  const endereco = new URL(url, pathToFileURL(process.cwd() + "/")).href;
  window = new JSDOM(fs.readFileSync(arquivo(endereco)), {
    url: endereco,
    runScripts: "dangerously",
    resources: new Arquivos(),
    virtualConsole: new VirtualConsole().sendTo(new console.Console(process.stderr)),
    beforeParse(janela) {
      const webview = new janela.EventTarget();
      webview.postMessage = valor => enviar("mensagem " + JSON.stringify(valor));
      janela.chrome = { webview };
    },
  }).window;
} catch (erro) {
  console.error(erro.message);
  enviar("falhou");
  process.exit(0);
}

const mostrar = () => enviar("texto " + JSON.stringify(window.document.body ? window.document.body.textContent.trim() : ""));
window.addEventListener("load", () => {
  mostrar();
  new window.MutationObserver(mostrar).observe(window.document, { subtree: true, childList: true, characterData: true });
  enviar("carregou");
});

readline.createInterface({ input: process.stdin })
  .on("line", linha => window.chrome.webview.dispatchEvent(new window.MessageEvent("message", { data: JSON.parse(linha) })))
  .on("close", () => process.exit(0));
