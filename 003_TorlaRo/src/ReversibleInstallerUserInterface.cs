namespace TorlaRo;
