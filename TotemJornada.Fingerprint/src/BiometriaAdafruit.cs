/*
 * Drives a fingerprint sensor module over a serial port using a framed binary protocol. Each
 * command method puts an instruction code and its arguments in pacote.dado. PreparaPacote then
 * builds the frame in pacotePuro, EscreveNaSerial sends it, and LeDaSerial parses the reply back
 * into the same pacote and pacotePuro, leaving the module's confirmation code in pacote.dado[0].
 * pacote, pacotePuro and the result fields pagina, confianca, myTemplate, myImage and notepad32
 * are shared by every call, so each call overwrites the previous reply and calls must not overlap.
 * The public methods chain these commands and return the confirmation code as a byte.
 * ConfiguraModulo is the only method that opens the port, so it has to run before the others.
 */
using System;
using System.IO.Ports;
using System.Threading;

namespace TotemJornada.Fingerprint
{
    /// <summary>
    /// Holds one serial port and one reply buffer per instance. All command state lives in instance
    /// fields, so an instance serves one caller at a time.
    /// </summary>
    public class BiometriaAdafruit : Biometria, IDisposable
    {
        /// <summary>
        /// Confirmation codes the module returns in the first data byte of a reply; the public
        /// methods return them cast to byte, so 0 means success. PacoteCorrompido is produced
        /// locally by the header checks, and ErroPadrao is the starting value of the results before
        /// any command runs.
        /// </summary>
        public enum CodigoDeConfirmacao : byte
        {
            Ok = 0,
            ErroAoReceberPacote = 0x01,
            DedoNaoDetectado = 0x02,
            ErroNaCaptura = 0x03,
            ImagemBorrada = 0x06,
            CaracteristicasInsuficientes = 0x07,
            TemplatesIncompativeis = 0x08,
            NaoEncontradoNaBiblioteca = 0x09,
            ErroNaCombinacaoArquivos = 0x0A,
            PaginaAlemDosLimites = 0x0B,
            ErroNaLeituraDoTemplate = 0x0C,
            ErroNaRecepcaoDoTemplate = 0x0D,
            ErroNoEnvioDoPacote = 0x0E,
            ErroNaRecepcaoDoPacote = 0x0F,
            ErroAoDeletarTemplate = 0x10,
            ErroAoLimparBiblioteca = 0x11,
            SenhaIncorreta = 0x13,
            ErroNaGeracaoDaImagem = 0x15,
            ErroAoEscreverNaMemoria = 0x18,
            PacoteCorrompido = 0xFE,
            ErroPadrao = 0xFF,
        };
        /// <summary>
        /// Instruction codes written into pacote.dado[0] of a command frame.
        /// </summary>
        private enum PID : byte
        {
            CAPTURAR_IMAGEM = 0x01,
            GERAR_CARACTERISTICAS = 0x02,
            COMPARAR = 0x03,
            BUSCAR_TEMPLATE = 0x04,
            GERAR_TEMPLATE = 0x05,
            ARMAZENAR_NA_MEMORIA = 0x06,
            CARREGAR_DA_MEMORIA = 0x07,
            ENVIAR_TEMPLATE = 0x08,
            RECEBER_TEMPLATE = 0x09,
            ENVIAR_IMAGEM = 0x0A,
            RECEBER_IMAGEM = 0x0B,
            DELETAR_TEMPLATE = 0x0C,
            DELETAR_BIBLIOTECA = 0x0D,
            ENVIAR_PARAMETROS = 0x0E,
            LER_PARAMETROS = 0x0F,
            DEFINIR_SENHA = 0x12,
            VERIFICAR_SENHA = 0x13,
            GERAR_NUMERO = 0x14,
            DEFINIR_ENDERECO = 0x15,
            CONTROLAR_PORTA = 0x17,
            ESCREVER_NOTEPAD = 0x18,
            LER_NOTEPAD = 0x19,
            BUSCA_RAPIDA = 0x1B,
            CONTAR_TEMPLATES = 0x1D,
            BUSCA_AUTOMATICA2 = 0x32,
            BUSCA_AUTOMATICA = 0x34,

        };
        /// <summary>
        /// Packet identifier byte at offset 6 of every frame. Commands go out as Comando;
        /// LeDaSerial keeps only Dados, Ack and Terminador frames; UploadTemplate sends Dados
        /// frames and a Terminador for the last chunk.
        /// </summary>
        private enum TipoDePacote : byte
        {
            Comando = 0x01,
            Dados = 0x02,
            Ack = 0x07,
            Terminador = 0x08,
        };
        /// <summary>
        /// Mixed defaults held as one uint enum and cast at each use. BAUD_RATE / 9600 gives 12,
        /// the value sent as the baud parameter. The packet size is sent as an exponent code with
        /// size = 2^(5+code), so 128 becomes code 2. TIMEOUT_MIL is in milliseconds.
        /// </summary>
        private enum ConfiguracaoPadrao : uint
        {
            BAUD_RATE = 115200,
            NIVEL_DE_SEGURANCA = 3,
            TAMANHO_DO_PACOTE = 128,
            CODIGO_CABECALHO = 0xef01,
            SENHA1 = 0x0000,
            SENHA2 = 0x00ff,
            TIMEOUT_MIL = 20 * 1000,            
        };
        /// <summary>
        /// Parameter numbers sent as the second data byte of an ENVIAR_PARAMETROS command.
        /// </summary>
        private enum TipoDeParametro : byte
        {
            BaudRate = 4,
            NivelDeSeguraca = 5,
            TamanhoDoPacote = 6,
        };
        /// <summary>
        /// One decoded frame. tamanho is the wire length field: data bytes plus the 2 checksum
        /// bytes. On receive, dado is allocated with tamanho entries, and only the first tamanho-2
        /// are filled.
        /// </summary>
        public struct PacoteAdafruitFingerprint
        {
            public ushort cabecalho;
            public uint endereco;
            public byte tipo;
            public ushort tamanho;
            public byte[] dado;
            public ushort checkSum;
        };

        /// <summary>
        /// Opened only in ConfiguraModulo; the constructor just configures it.
        /// </summary>
        SerialPort portaSerial;
        ConfiguracaoBiometria configuracao;
        /// <summary>
        /// Used for both directions: a command method fills it before sending, and LeDaSerial
        /// overwrites it with the reply, so any reply value must be read before the next command.
        /// </summary>
        PacoteAdafruitFingerprint pacote;

        /// <summary>
        /// Raw frame bytes, built by PreparaPacote for sending and filled by LeDaSerial on receive.
        /// 267 leaves room for the 9 header bytes plus a length field of up to 258.
        /// </summary>
        byte[] pacotePuro;
        /// <summary>
        /// Match score from the last ComparaTemplates, BuscarTemplate or BuscaAutomatica reply.
        /// </summary>
        ushort confianca;
        /// <summary>
        /// Library page from the last BuscarTemplate or BuscaAutomatica reply.
        /// </summary>
        ushort pagina;

        /// <summary>
        /// Running 16-bit sum of the type, length and data bytes of the frame being read; ushort
        /// arithmetic wraps at 65536 like the checksum it is compared with.
        /// </summary>
        ushort checkSumRx;
        public SerialPort SerialPort
        {
            get { return portaSerial; }
        }
        public ConfiguracaoBiometria Configuracao
        {
            get { return configuracao; }
            set { configuracao = value; }
        }
        /// <summary>
        /// 512 bytes, filled as four 128-byte data packets by LePacoteDaSerial.
        /// </summary>
        byte[] myTemplate;
        /// <summary>
        /// Image buffer; DownloadImage fills only the first (256*288)/2 bytes.
        /// </summary>
        byte[] myImage;
        /// <summary>
        /// Last notepad page read by LeNotepad32.
        /// </summary>
        byte[] notepad32;

        /// <summary>
        /// The baud rate is set here, but the port stays closed until ConfiguraModulo.
        /// BiometriaMilissegundosLeitura becomes ReadTimeout, which bounds every ReadByte, and
        /// LeDaSerial relies on that timeout to stop waiting.
        /// </summary>
        public BiometriaAdafruit(String portName, int BiometriaMilissegundosLeitura)
        {
            portaSerial = new SerialPort(portName);
            portaSerial.BaudRate = (int)ConfiguracaoPadrao.BAUD_RATE;
            confianca = 0;
            pagina = 0;
            configuracao.contagemDeTemplates = 0;
            configuracao.tamanhoDaBiblioteca = 0;

            pacotePuro = new byte[267];
            myTemplate = new byte[512];
            myImage = new byte[256 * 288];
            notepad32 = new byte[32];

            portaSerial.ReadTimeout = BiometriaMilissegundosLeitura;
        }
        /// <summary>
        /// Closes and disposes the port before calling Dispose(true), which then closes the port
        /// only if it still reports open.
        /// </summary>
        public void Dispose()
        {
            portaSerial.Close();
            portaSerial.Dispose();
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (portaSerial.IsOpen == true)
                {
                    portaSerial.Close();
                }
            }
        }
        /// <summary>
        /// Returns the internal array itself, so its contents change with the next template
        /// download.
        /// </summary>
        public byte[] getTemplate()
        {
            return myTemplate;
        }
        public byte[] getNotepad32()
        {
            return notepad32;
        }
        /// <summary>
        /// Valid only after a search command; the search methods set it from reply bytes 1-2.
        /// </summary>
        public UInt16 getPaginaMemoria()
        {
            return pagina;
        }
        /// <summary>
        /// Valid only after a compare or search command.
        /// </summary>
        public UInt16 getConfianca()
        {
            return confianca;
        }
        /// <summary>
        /// Compares length, then each byte, and returns at the first difference; for example {1,2}
        /// and {1,3} give false at i = 1. A null argument throws NullReferenceException.
        /// UploadTemplate uses it to check the read-back template.
        /// </summary>
        public static bool CompareSafe(byte[] byteArray1, byte[] byteArray2)
        {
            if (byteArray1.Length != byteArray2.Length)
                return false;

            for (int i = 0; i < byteArray1.Length; ++i)
            {
                if (byteArray1[i] != byteArray2[i])
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Sends pacote.tamanho + 9 bytes: the 9 header bytes plus data and checksum. For
        /// CapturaImagem, tamanho is 3, so 12 bytes go out. PreparaPacote must have run first. The
        /// catch rethrows unchanged, so port errors reach the caller.
        /// </summary>
        void EscreveNaSerial()
        {
            try
            {
                portaSerial.Write(pacotePuro, 0, (pacote.tamanho + 9));
            }
            catch { throw; }
        }
        /// <summary>
        /// Fills pacote and pacotePuro from the next good frame. flag only turns false just before a
        /// return, so while looping the condition always holds. The loop ends only by a return or
        /// by ReadByte throwing once portaSerial.ReadTimeout passes.
        /// </summary>
        void LeDaSerial()
        {
            bool flag = true;
            // Start time in milliseconds, compared with TIMEOUT_MIL in the loop condition.
            long t1 = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
            ushort indice = 0;
            checkSumRx = 0;
            while (flag || ((DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond) - t1) < (long)ConfiguracaoPadrao.TIMEOUT_MIL)
            {
                byte dadoLido;

                try
                {
                    dadoLido = (byte)portaSerial.ReadByte();
                }
                catch { throw; }

                // indice is the byte position within the current frame. Positions 0-8 are the
                // fixed header fields, and positions from 9 on are data and checksum.
                switch (indice)
                {
                    case 0:
                        // A byte other than 0xef makes indice-- wrap 0 to 65535, and the indice++
                        // at the bottom brings it back to 0, so the next byte is again tested as
                        // the first header byte.
                        if (dadoLido != 0xef)
                        {
                            indice--;
                        }
                        else
                        {
                            pacote.cabecalho = (ushort)(dadoLido << 8);
                            pacotePuro[indice] = dadoLido;
                        }
                        break;
                    case 1:
                        pacote.cabecalho |= dadoLido;
                        pacotePuro[indice] = dadoLido;
                        // A wrong second header byte drops the pair, and the read looks for the
                        // next header through the same wrap as in case 0.
                        if (pacote.cabecalho != (ushort)ConfiguracaoPadrao.CODIGO_CABECALHO)
                        {
                            indice = ushort.MaxValue;
                        }
                        break;
                    // Positions 2-5 assemble the 32-bit address big-endian; the address is stored
                    // but not checked.
                    case 2:
                        pacote.endereco = (uint)(dadoLido << 24);
                        pacotePuro[indice] = dadoLido;
                        break;
                    case 3:
                        pacote.endereco |= (uint)(dadoLido << 16);
                        pacotePuro[indice] = dadoLido;
                        break;
                    case 4:
                        pacote.endereco |= (uint)(dadoLido << 8);
                        pacotePuro[indice] = dadoLido;
                        break;
                    case 5:
                        pacote.endereco |= dadoLido;
                        pacotePuro[indice] = dadoLido;
                        break;
                    // The checksum sum restarts at the type byte, so header and address bytes are
                    // not part of it.
                    case 6:
                        pacote.tipo = dadoLido;
                        pacotePuro[indice] = dadoLido;
                        checkSumRx = 0;
                        checkSumRx += dadoLido;
                        break;
                    // The length arrives big-endian in positions 7-8; position 8 allocates dado
                    // with that many entries.
                    case 7:
                        pacote.tamanho = (ushort)(dadoLido << 8);
                        pacotePuro[indice] = dadoLido;
                        checkSumRx += dadoLido;
                        break;
                    case 8:
                        pacote.tamanho |= dadoLido;
                        pacote.dado = new byte[pacote.tamanho];
                        pacotePuro[indice] = dadoLido;
                        checkSumRx += dadoLido;
                        break;
                    // For a reply with tamanho 3, position 9 is data byte 0, position 10 is the
                    // checksum high byte and position 11 is the low byte that completes the frame,
                    // 12 bytes in all.
                    default:
                        if ((indice - 9) < (pacote.tamanho - 2))
                        {
                            pacote.dado[indice - 9] = dadoLido;
                            pacotePuro[indice] = dadoLido;
                            checkSumRx += dadoLido;
                        }
                        if ((indice - 9) == (pacote.tamanho - 2))
                        {
                            pacote.checkSum = (ushort)(dadoLido << 8);
                            pacotePuro[indice] = dadoLido;
                        }
                        if ((indice - 9) == (pacote.tamanho - 1))
                        {
                            pacote.checkSum |= dadoLido;
                            pacotePuro[indice] = dadoLido;
                            indice = 0;
                            // Only data, Ack and end-of-data frames with a matching checksum set
                            // flag and return. Any other frame is dropped: checkSumRx is cleared
                            // and the read goes on with the next header.
                            if (pacote.tipo == (byte)TipoDePacote.Dados || pacote.tipo == (byte)TipoDePacote.Ack || pacote.tipo == (byte)TipoDePacote.Terminador)
                            {
                                if (pacote.checkSum == checkSumRx)
                                {
                                    flag = false;
                                    return;
                                }
                            }
                            checkSumRx = 0;
                            // Together with the indice++ below, this restarts the search for a
                            // header at position 0.
                            indice = ushort.MaxValue;
                        }
                        break;
                }
                indice++;
            }
            pacote.dado[0] = (byte)CodigoDeConfirmacao.ErroAoReceberPacote;
        }
        /// <summary>
        /// Data packets carry no confirmation byte, so the result here is Ok or PacoteCorrompido
        /// and not a module code. The first 128 data bytes are copied into myTemplate at offset
        /// before the header check; callers step offset through 0, 128, 256 and 384.
        /// </summary>
        CodigoDeConfirmacao LePacoteDaSerial(ushort offset)
        {
            LeDaSerial();

            Buffer.BlockCopy(pacote.dado, 0, myTemplate, offset, 128);

            if (pacote.cabecalho != (ushort)ConfiguracaoPadrao.CODIGO_CABECALHO)
            {
                return CodigoDeConfirmacao.PacoteCorrompido;
            }
            else return CodigoDeConfirmacao.Ok;
        }
        /// <summary>
        /// Copies pacote.tamanho entries, which include the two unfilled checksum slots. For a
        /// 128-byte packet, each copy spans 130 bytes, and the next packet, written 128 bytes
        /// further on, overwrites the last two.
        /// </summary>
        CodigoDeConfirmacao LePacoteDeImagemDaSerial(uint offset)
        {
            LeDaSerial();

            Buffer.BlockCopy(pacote.dado, 0, myImage, (int)offset, pacote.tamanho);

            for (ushort i = 0; i < pacote.tamanho; i++)
            {
                myImage[offset + i] = pacote.dado[i];
            }

            if (pacote.cabecalho != (ushort)ConfiguracaoPadrao.CODIGO_CABECALHO)
            {
                return CodigoDeConfirmacao.PacoteCorrompido;
            }
            else return CodigoDeConfirmacao.Ok;
        }
        /// <summary>
        /// tamanho is the number of data bytes already in pacote.dado. Adding 2 gives the wire
        /// length field, and adding 9 more gives the full frame length used to place the checksum.
        /// Example for CapturaImagem: type 1, length 00 03 and data 01 give sum 1+0+3+1 = 5, so the
        /// frame is EF 01 FF FF FF FF 01 00 03 01 00 05.
        /// </summary>
        void PreparaPacote(TipoDePacote tipo, ushort tamanho)
        {
            ushort index = 0;
            ushort indice2 = 0;
            tamanho += 2;
            pacote.cabecalho = (ushort)ConfiguracaoPadrao.CODIGO_CABECALHO;
            // Every outgoing frame uses the broadcast-style address 0xFFFFFFFF.
            pacote.endereco = 0xffffffff;
            pacote.tamanho = tamanho;
            pacote.tipo = (byte)tipo;
            tamanho += 9;

            pacotePuro[index++] = (byte)(pacote.cabecalho >> 8);
            // The cast to byte keeps only the low byte, 0x01 for the 0xEF01 header.
            pacotePuro[index++] = (byte)(pacote.cabecalho & 0xffff);
            pacotePuro[index++] = 0xff;
            pacotePuro[index++] = 0xff;
            pacotePuro[index++] = 0xff;
            pacotePuro[index++] = 0xff;
            pacotePuro[index++] = pacote.tipo;
            pacotePuro[index++] = (byte)(pacote.tamanho >> 8);
            pacotePuro[index++] = (byte)(pacote.tamanho & 0xffff);

            uint sum = 0;
            sum += pacote.tipo;
            sum += (byte)(pacote.tamanho >> 8);
            sum += (byte)(pacote.tamanho & 0xffff);

            // Reads pacote.tamanho - 2 entries, so pacote.dado must hold at least the count passed
            // in.
            for (indice2 = 0; indice2 < (pacote.tamanho - 2); indice2++)
            {
                pacotePuro[index++] = pacote.dado[indice2];
                sum += pacote.dado[indice2];
            }
            pacote.checkSum = (ushort)sum;
            // The checksum goes in the last two bytes, high byte first, truncated to 16 bits.
            pacotePuro[tamanho - 2] = (byte)(sum >> 8);
            pacotePuro[tamanho - 1] = (byte)(sum & 0xff);
        }
        /// <summary>
        /// This method shows the pattern every command method follows: build pacote.dado, frame it,
        /// send it, read the reply, then return reply byte 0, which LeDaSerial has replaced with
        /// the module's confirmation code.
        /// </summary>
        CodigoDeConfirmacao DefineParametros(TipoDeParametro parametro, byte valor)
        {
            pacote.dado = new byte[3];
            pacote.dado[0] = (byte)PID.ENVIAR_PARAMETROS;
            pacote.dado[1] = (byte)parametro;
            pacote.dado[2] = valor;
            PreparaPacote(TipoDePacote.Comando, 3);
            EscreveNaSerial();
            LeDaSerial();
            return (CodigoDeConfirmacao)pacote.dado[0];
        }
        /// <summary>
        /// On success the reply carries the parameter block that ConfiguraModulo reads from byte
        /// offsets 5-8 and 13-14.
        /// </summary>
        CodigoDeConfirmacao LeParametros()
        {
            pacote.dado = new byte[1];
            pacote.dado[0] = (byte)PID.LER_PARAMETROS;
            PreparaPacote(TipoDePacote.Comando, 1);
            EscreveNaSerial();
            LeDaSerial();
            return (CodigoDeConfirmacao)pacote.dado[0];
        }
        /// <summary>
        /// The password goes out as four bytes, most significant first.
        /// </summary>
        CodigoDeConfirmacao VerificaSenha(uint senha)
        {
            pacote.dado = new byte[5];
            pacote.dado[0] = (byte)PID.VERIFICAR_SENHA;
            pacote.dado[1] = (byte)(senha >> 24);
            pacote.dado[2] = (byte)(senha >> 16);
            pacote.dado[3] = (byte)(senha >> 8);
            pacote.dado[4] = (byte)(senha & 0xff);
            PreparaPacote(TipoDePacote.Comando, 5);
            EscreveNaSerial();
            LeDaSerial();
            return (CodigoDeConfirmacao)pacote.dado[0];
        }
        CodigoDeConfirmacao CapturaImagem()
        {
            pacote.dado = new byte[1];
            pacote.dado[0] = (byte)PID.CAPTURAR_IMAGEM;
            PreparaPacote(TipoDePacote.Comando, 1);
            EscreveNaSerial();
            LeDaSerial();
            return (CodigoDeConfirmacao)pacote.dado[0];
        }
        CodigoDeConfirmacao GeraCaracteristicas(byte bufferID)
        {
            pacote.dado = new byte[2];
            pacote.dado[0] = (byte)PID.GERAR_CARACTERISTICAS;
            pacote.dado[1] = bufferID;
            PreparaPacote(TipoDePacote.Comando, 2);
            EscreveNaSerial();
            LeDaSerial();
            return (CodigoDeConfirmacao)pacote.dado[0];
        }
        /// <summary>
        /// The score is taken from reply bytes 1-2, big-endian, without checking the confirmation
        /// code first.
        /// </summary>
        CodigoDeConfirmacao ComparaTemplates()
        {
            pacote.dado = new byte[1];
            pacote.dado[0] = (byte)PID.COMPARAR;
            PreparaPacote(TipoDePacote.Comando, 1);
            EscreveNaSerial();
            LeDaSerial();
            confianca = 0xffff;
            confianca = pacote.dado[1];
            confianca = (ushort)(confianca << 8);
            confianca |= pacote.dado[2];
            return (CodigoDeConfirmacao)pacote.dado[0];
        }
        /// <summary>
        /// Searches character buffer 1 from page 0 across configuracao.tamanhoDaBiblioteca pages,
        /// so it depends on ConfiguraModulo having read the library size. The reply gives the page
        /// in bytes 1-2 and the score in bytes 3-4.
        /// </summary>
        CodigoDeConfirmacao BuscarTemplate()
        {
            pacote.dado = new byte[6];
            pacote.dado[0] = (byte)PID.BUSCAR_TEMPLATE;
            pacote.dado[1] = 0x01;
            pacote.dado[2] = 0;
            pacote.dado[3] = 0;
            pacote.dado[4] = (byte)(configuracao.tamanhoDaBiblioteca >> 8);
            pacote.dado[5] = (byte)(configuracao.tamanhoDaBiblioteca & 0xff);
            PreparaPacote(TipoDePacote.Comando, 6);
            EscreveNaSerial();
            LeDaSerial();
            pagina = 0xffff;
            confianca = 0xffff;
            pagina = pacote.dado[1];
            pagina = (ushort)(pagina << 8);
            pagina |= pacote.dado[2];

            confianca = pacote.dado[3];
            confianca = (ushort)(confianca << 8);
            confianca |= pacote.dado[4];
            return (CodigoDeConfirmacao)pacote.dado[0];
        }
        CodigoDeConfirmacao GeraTemplate()
        {
            pacote.dado = new byte[1];
            pacote.dado[0] = (byte)PID.GERAR_TEMPLATE;
            PreparaPacote(TipoDePacote.Comando, 1);
            EscreveNaSerial();
            LeDaSerial();
            return (CodigoDeConfirmacao)pacote.dado[0];
        }
        /// <summary>
        /// Stores the given character buffer at a library page; the page is sent high byte first.
        /// </summary>
        CodigoDeConfirmacao ArmazenaNaMemoria(byte bufferID, ushort paginaMemoria)
        {
            pacote.dado = new byte[4];
            pacote.dado[0] = (byte)PID.ARMAZENAR_NA_MEMORIA;
            pacote.dado[1] = bufferID;
            pacote.dado[2] = (byte)(paginaMemoria >> 8);
            pacote.dado[3] = (byte)(paginaMemoria & 0xff);
            PreparaPacote(TipoDePacote.Comando, 4);
            EscreveNaSerial();
            LeDaSerial();
            return (CodigoDeConfirmacao)pacote.dado[0];
        }
        CodigoDeConfirmacao CarregaDaMemoria(ushort paginaMemoria, byte bufferID)
        {
            pacote.dado = new byte[4];
            pacote.dado[0] = (byte)PID.CARREGAR_DA_MEMORIA;
            pacote.dado[1] = bufferID;
            pacote.dado[2] = (byte)(paginaMemoria >> 8);
            pacote.dado[3] = (byte)(paginaMemoria & 0xff);
            PreparaPacote(TipoDePacote.Comando, 4);
            EscreveNaSerial();
            LeDaSerial();
            return (CodigoDeConfirmacao)pacote.dado[0];
        }
        /// <summary>
        /// After an Ack, the module streams the image as data packets, which DownloadImage reads.
        /// </summary>
        CodigoDeConfirmacao EnviaImagem()
        {
            pacote.dado = new byte[1];
            pacote.dado[0] = (byte)PID.ENVIAR_IMAGEM;
            PreparaPacote(TipoDePacote.Comando, 1);
            EscreveNaSerial();
            LeDaSerial();
            return (CodigoDeConfirmacao)pacote.dado[0];
        }
        /// <summary>
        /// After an Ack, the module streams the buffer contents as data packets, read with
        /// LePacoteDaSerial.
        /// </summary>
        CodigoDeConfirmacao EnviaTemplate(byte bufferID)
        {
            pacote.dado = new byte[2];
            pacote.dado[0] = (byte)PID.ENVIAR_TEMPLATE;
            pacote.dado[1] = bufferID;
            PreparaPacote(TipoDePacote.Comando, 2);
            EscreveNaSerial();
            LeDaSerial();
            return (CodigoDeConfirmacao)pacote.dado[0];
        }
        /// <summary>
        /// Puts the module in a state to receive data packets; UploadTemplate sends them right
        /// after this.
        /// </summary>
        CodigoDeConfirmacao RecebeTemplate(byte bufferID)
        {
            pacote.dado = new byte[2];
            pacote.dado[0] = (byte)PID.RECEBER_TEMPLATE;
            pacote.dado[1] = bufferID;
            PreparaPacote(TipoDePacote.Comando, 2);
            EscreveNaSerial();
            LeDaSerial();
            return (CodigoDeConfirmacao)pacote.dado[0];
        }
        /// <summary>
        /// Bytes 3-4 give a count of 1, so exactly one page is deleted.
        /// </summary>
        CodigoDeConfirmacao DeletaTemplate(ushort paginaMemoria)
        {
            pacote.dado = new byte[5];
            pacote.dado[0] = (byte)PID.DELETAR_TEMPLATE;
            pacote.dado[1] = (byte)(paginaMemoria >> 8);
            pacote.dado[2] = (byte)(paginaMemoria & 0xff);
            pacote.dado[3] = 0;
            pacote.dado[4] = 1;
            PreparaPacote(TipoDePacote.Comando, 5);
            EscreveNaSerial();
            LeDaSerial();
            return (CodigoDeConfirmacao)pacote.dado[0];
        }
        CodigoDeConfirmacao DeletaBiblioteca()
        {
            pacote.dado = new byte[1];
            pacote.dado[0] = (byte)PID.DELETAR_BIBLIOTECA;
            PreparaPacote(TipoDePacote.Comando, 1);
            EscreveNaSerial();
            LeDaSerial();
            return (CodigoDeConfirmacao)pacote.dado[0];
        }
        /// <summary>
        /// Stores the count from reply bytes 1-2 in configuracao.
        /// </summary>
        CodigoDeConfirmacao ContaTemplates()
        {
            pacote.dado = new byte[1];
            pacote.dado[0] = (byte)PID.CONTAR_TEMPLATES;
            PreparaPacote(TipoDePacote.Comando, 1);
            EscreveNaSerial();
            LeDaSerial();
            configuracao.contagemDeTemplates = pacote.dado[1];
            configuracao.contagemDeTemplates = (ushort)(configuracao.contagemDeTemplates << 8);
            configuracao.contagemDeTemplates |= (pacote.dado[2]);
            return (CodigoDeConfirmacao)pacote.dado[0];
        }
        /// <summary>
        /// Copies exactly 32 bytes from dado; Buffer.BlockCopy throws ArgumentException if dado is
        /// shorter.
        /// </summary>
        CodigoDeConfirmacao EscreveNoNotepad(byte paginaNotepad, byte[] dado)
        {
            pacote.dado = new byte[34];
            pacote.dado[0] = (byte)PID.ESCREVER_NOTEPAD;
            pacote.dado[1] = paginaNotepad;
            Buffer.BlockCopy(dado, 0, pacote.dado, 2, 32);
            PreparaPacote(TipoDePacote.Comando, 34);
            EscreveNaSerial();
            LeDaSerial();
            return (CodigoDeConfirmacao)pacote.dado[0];
        }
        /// <summary>
        /// The page contents come back in reply bytes 1-32; LeNotepad32 copies them out.
        /// </summary>
        CodigoDeConfirmacao LerNotepad(byte paginaNotepad)
        {
            pacote.dado = new byte[2];
            pacote.dado[0] = (byte)PID.LER_NOTEPAD;
            pacote.dado[1] = paginaNotepad;
            PreparaPacote(TipoDePacote.Comando, 2);
            EscreveNaSerial();
            LeDaSerial();
            return (CodigoDeConfirmacao)pacote.dado[0];
        }
        /// <summary>
        /// The module captures and searches by itself; page and score are read from reply bytes 1-4
        /// as in BuscarTemplate.
        /// </summary>
        CodigoDeConfirmacao BuscaAutomatica()
        {
            pacote.dado = new byte[1];
            pacote.dado[0] = (byte)PID.BUSCA_AUTOMATICA;
            PreparaPacote(TipoDePacote.Comando, 1);
            EscreveNaSerial();
            LeDaSerial();
            pagina = 0xffff;
            confianca = 0xffff;
            pagina = pacote.dado[1];
            pagina = (ushort)(pagina << 8);
            pagina |= (pacote.dado[2]);
            confianca = pacote.dado[3];
            confianca = (ushort)(confianca << 8);
            confianca |= (pacote.dado[4]);
            return (CodigoDeConfirmacao)pacote.dado[0];
        }
        /// <summary>
        /// Uses the same start page 0 and library size range as BuscarTemplate, and reads page and
        /// score the same way.
        /// </summary>
        CodigoDeConfirmacao BuscaAutomatica2()
        {
            pacote.dado = new byte[6];
            pacote.dado[0] = (byte)PID.BUSCA_AUTOMATICA2;
            pacote.dado[1] = 48;
            pacote.dado[2] = 0;
            pacote.dado[3] = 0;
            pacote.dado[4] = (byte)(configuracao.tamanhoDaBiblioteca >> 8);
            pacote.dado[5] = (byte)(configuracao.tamanhoDaBiblioteca & 0xff);
            PreparaPacote(TipoDePacote.Comando, 6);
            EscreveNaSerial();
            LeDaSerial();
            pagina = 0xffff;
            confianca = 0xffff;
            pagina = pacote.dado[1];
            pagina = (ushort)(pagina << 8);
            pagina |= (pacote.dado[2]);
            confianca = pacote.dado[3];
            confianca = (ushort)(confianca << 8);
            confianca |= (pacote.dado[4]);
            return (CodigoDeConfirmacao)pacote.dado[0];
        }
        /// <summary>
        /// After EnviaImagem succeeds, reads 128-byte packets at offsets 0, 128 and so on up to
        /// (256*288)/2 = 36864, which is 288 packets. It stops at the first packet that does not
        /// return Ok.
        /// </summary>
        CodigoDeConfirmacao DownloadImage()
        {
            CodigoDeConfirmacao resultado = CodigoDeConfirmacao.ErroPadrao;
            uint indice = 0;
            resultado = EnviaImagem();
            if (resultado == CodigoDeConfirmacao.Ok)
            {
                while (indice < (256 * 288) / 2)
                {
                    resultado = LePacoteDeImagemDaSerial(indice);
                    if (resultado != CodigoDeConfirmacao.Ok)
                    {
                        return resultado;
                    }
                    indice += 128;
                }
            }
            return resultado;
        }
        /// <summary>
        /// Fetches character buffer 1 as four 128-byte packets into myTemplate. Any failure, from
        /// the command or from a packet, ends the read and is returned.
        /// </summary>
        CodigoDeConfirmacao DownloadTemplate()
        {
            CodigoDeConfirmacao resultado = CodigoDeConfirmacao.ErroPadrao;
            ushort indice = 0;
            resultado = EnviaTemplate(0x01);
            if (resultado == CodigoDeConfirmacao.Ok)
            {
                while (indice < 512)
                {
                    resultado = LePacoteDaSerial(indice);
                    if (resultado != CodigoDeConfirmacao.Ok)
                    {
                        return resultado;
                    }
                    indice += 128;
                }
            }
            return resultado;
        }
        /// <summary>
        /// Sends the first 512 bytes of template as four 128-byte frames, the last framed as
        /// Terminador; no reply is read between frames. It then reads buffer 1 back with
        /// DownloadTemplate whatever bufferID was, and returns TemplatesIncompativeis unless the
        /// read-back equals template. A template shorter than 512 bytes makes Buffer.BlockCopy
        /// throw, and any other length fails the comparison.
        /// </summary>
        CodigoDeConfirmacao UploadTemplate(Byte[] template, byte bufferID)
        {
            CodigoDeConfirmacao resultado = CodigoDeConfirmacao.ErroPadrao;
            ushort indice = 0;
            resultado = RecebeTemplate(bufferID);
            if (resultado == CodigoDeConfirmacao.Ok)
            {
                pacote.dado = new byte[128];
                while (indice < 512)
                {
                    Buffer.BlockCopy(template, indice, pacote.dado, 0, 128);
                    if ((indice + 128) == 512)
                    {
                        PreparaPacote(TipoDePacote.Terminador, 128);
                    }
                    else
                    {
                        PreparaPacote(TipoDePacote.Dados, 128);
                    }
                    EscreveNaSerial();
                    indice += 128;
                }
            }
            else
            {
                return resultado;
            }

            resultado = DownloadTemplate();
            if (!CompareSafe(template, myTemplate))
            {
                return CodigoDeConfirmacao.TemplatesIncompativeis;
            }
            return resultado;
        }
        /// <summary>
        /// Opens the port, then checks for a parameter reply at 115200. Only TimeoutException is
        /// turned into a failure code; other exceptions reach the caller. On success it reads
        /// library size, packet size and security level, resets packet size and security level to
        /// the defaults when they differ, and counts templates. It returns configuracao with
        /// baudRate 0 if the module never answered.
        /// </summary>
        public ConfiguracaoBiometria ConfiguraModulo()
        {
            byte tentativas = 12;
            CodigoDeConfirmacao confirmacao = CodigoDeConfirmacao.Ok;

            try
            {
                if (portaSerial.IsOpen == false)
                {
                    portaSerial.Open();
                }
            }
            catch { throw; }

            portaSerial.BaudRate = (int)ConfiguracaoPadrao.BAUD_RATE;

            try
            {
                VerificaSenha(0);
                confirmacao = LeParametros();
            }
            catch (TimeoutException)
            {
                confirmacao = CodigoDeConfirmacao.ErroAoReceberPacote;
            }

            // Retries at 9600 * tentativas, that is 115200, 105600 and so on down to 9600, asking
            // the module to switch to code 12 (115200 / 9600) and stopping at the first Ok.
            while (confirmacao != CodigoDeConfirmacao.Ok && tentativas > 0)
            {
                portaSerial.BaudRate = (9600 * tentativas);
                try
                {
                    confirmacao = DefineParametros(TipoDeParametro.BaudRate, (byte)((uint)ConfiguracaoPadrao.BAUD_RATE / 9600));
                }
                catch (TimeoutException)
                {
                    confirmacao = CodigoDeConfirmacao.ErroAoReceberPacote;
                }
                tentativas--;
            }
            // The port goes back to 115200 whether or not a retry succeeded.
            portaSerial.BaudRate = (int)ConfiguracaoPadrao.BAUD_RATE;
            if (confirmacao == CodigoDeConfirmacao.Ok)
            {
                configuracao.baudRate = (uint)ConfiguracaoPadrao.BAUD_RATE;
                confirmacao = LeParametros();
                // Kept, since setting the packet size below replaces pacote.dado with its own reply.
                byte[] parametros = pacote.dado;

                ushort temp;
                // Bytes 5-6 of the parameter reply hold the library capacity that the searches use
                // as their page count.
                temp = (ushort)(pacote.dado[5] << 8);
                temp |= pacote.dado[6];
                configuracao.tamanhoDaBiblioteca = temp;

                temp = (ushort)(pacote.dado[13] << 8);
                temp |= pacote.dado[14];
                // Converts the size code to bytes; a code of 3 gives 2^8 = 256, which differs from
                // 128 and triggers a set with code 7 - 5 = 2.
                temp = (ushort)(Math.Pow(2, (5 + temp)));
                if (temp != (ushort)ConfiguracaoPadrao.TAMANHO_DO_PACOTE)
                {
                    // tentativas is reused here as the size code, log2(128) - 5 = 2.
                    tentativas = (byte)(Math.Log(Convert.ToDouble((ushort)ConfiguracaoPadrao.TAMANHO_DO_PACOTE), 2));
                    tentativas -= 5;
                    DefineParametros(TipoDeParametro.TamanhoDoPacote, tentativas);
                }
                configuracao.tamanhoDoPacote = (byte)ConfiguracaoPadrao.TAMANHO_DO_PACOTE;

                // The security level is read from the saved parameros, because pacote.dado may now
                // hold the packet-size reply.
                temp = (ushort)(parametros[7] << 8);
                temp |= parametros[8];
                if (temp != (byte)ConfiguracaoPadrao.NIVEL_DE_SEGURANCA)
                {
                    DefineParametros(TipoDeParametro.NivelDeSeguraca, (byte)(ConfiguracaoPadrao.NIVEL_DE_SEGURANCA));
                }
                configuracao.nivelDeSeguranca = (byte)(ConfiguracaoPadrao.NIVEL_DE_SEGURANCA);

                // Refreshes configuracao.contagemDeTemplates; its return code is not checked.
                ContaTemplates();
            }
            else
            {
                // o sensor não respondeu
                configuracao.baudRate = 0;
            }

            
            return configuracao;
        }
        /// <summary>
        /// Enrolls a finger. It captures within timeoutMs, stores features in buffer 1, waits for
        /// the finger to be lifted, captures again within a fresh timeoutMs, stores buffer 2,
        /// merges them into a template and downloads it into myTemplate for getTemplate. It returns
        /// the first non-Ok code, or 0. Read timeouts from the serial port propagate as exceptions.
        /// </summary>
        public byte CapturaDigital(long timeoutMs)
        {
            CodigoDeConfirmacao resultado = CodigoDeConfirmacao.ErroPadrao;
            long t1 = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;

            while (resultado != CodigoDeConfirmacao.Ok && (DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond) - t1 < timeoutMs)
            {
                resultado = CapturaImagem();
            }
            if (resultado != CodigoDeConfirmacao.Ok)
            {
                return (byte)resultado;
            }

            resultado = GeraCaracteristicas(1);
            if (resultado != CodigoDeConfirmacao.Ok)
            {
                return (byte)resultado;
            }
            // Loops until capture stops returning Ok, meaning no finger is present; this wait has
            // no time limit.
            while (resultado == CodigoDeConfirmacao.Ok)
            {
                resultado = CapturaImagem();
            }
            t1 = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
            while (resultado != CodigoDeConfirmacao.Ok && (DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond) - t1 < timeoutMs)
            {
                resultado = CapturaImagem();
            }

            if (resultado != CodigoDeConfirmacao.Ok)
            {
                return (byte)resultado;
            }
            resultado = GeraCaracteristicas(2);
            if (resultado != CodigoDeConfirmacao.Ok)
            {
                return (byte)resultado;
            }
            resultado = GeraTemplate();
            if (resultado != CodigoDeConfirmacao.Ok)
            {
                return (byte)resultado;
            }
            resultado = EnviaTemplate(0x01);
            if (resultado != CodigoDeConfirmacao.Ok)
            {
                return (byte)resultado;
            }

            ushort ptr = 0;
            while (ptr < 512)
            {
                resultado = LePacoteDaSerial(ptr);
                if (resultado != CodigoDeConfirmacao.Ok)
                {
                    return (byte)resultado;
                }
                else
                {
                    ptr += 128;
                }
            }
            return (byte)resultado;
        }
        /// <summary>
        /// Identifies a finger and returns the module code, with page and score available through
        /// the getters. A timeoutMs of 0 means no time limit. In the automatic mode every exception
        /// from the search is swallowed and the loop retries; a search that does not find the
        /// finger in the library ends the loop at once. ThrowIfCancellationRequested at the end
        /// throws OperationCanceledException if cancellation was requested, even when a result was
        /// obtained.
        /// </summary>
        public byte IdentificaDigital(long timeoutMs, out Byte[] pBitmap, CancellationToken pToken, bool comBuscaAutomatica = false)
        {
            // Stays a zeroed 512-byte array unless the manual path downloads an image, which
            // replaces it with a reference to myImage.
            pBitmap = new Byte[512];
            CodigoDeConfirmacao resultado = CodigoDeConfirmacao.ErroPadrao;
            long t1 = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;

            if (comBuscaAutomatica == true)
            {
                while (resultado != CodigoDeConfirmacao.Ok && (timeoutMs == 0 || ((DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond) - t1) < timeoutMs) && !pToken.IsCancellationRequested)
                {
                    if (pToken.IsCancellationRequested)
                        break;
                    try
                    {
                        resultado = BuscaAutomatica();
                    }
                    catch (Exception)
                    {
                    }

                    if (resultado == CodigoDeConfirmacao.NaoEncontradoNaBiblioteca)
                        break;
                }
            }
            else
            {
                // Manual path: capture, download the image, extract features into buffer 1, then
                // search the library, stopping at the first non-Ok step.
                while (resultado != CodigoDeConfirmacao.Ok && (timeoutMs == 0 || ((DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond) - t1) < timeoutMs) && !pToken.IsCancellationRequested)
                {
                    resultado = CapturaImagem();
                }
                if (resultado == CodigoDeConfirmacao.Ok)
                {
                    resultado = DownloadImage();
                }
                if (resultado == CodigoDeConfirmacao.Ok)
                {
                    pBitmap = myImage;
                    resultado = GeraCaracteristicas(1);
                }
                if (resultado == CodigoDeConfirmacao.Ok)
                {
                    resultado = BuscarTemplate();
                }
            }

            pToken.ThrowIfCancellationRequested();
            return (byte)resultado;
        }
        /// <summary>
        /// Uploads the template to buffer 1 with up to three attempts, then stores buffer 1 at
        /// paginaMemoria. The store runs only after an upload that read back equal.
        /// </summary>
        public byte AdicionaDigital(ushort paginaMemoria, byte[] template)
        {
            var resultado = CodigoDeConfirmacao.ErroPadrao;
            ushort retentativas = 0;
            do
            {
                resultado = UploadTemplate(template, 1);
                retentativas++;
            }
            while (resultado != CodigoDeConfirmacao.Ok && retentativas < 3);

            if (resultado == CodigoDeConfirmacao.Ok)
            {
                resultado = ArmazenaNaMemoria(0x01, paginaMemoria);
            }

            return (byte)resultado;
        }
        /// <summary>
        /// Uploads the template to buffer 1 with up to three attempts, checks the password 0, then
        /// searches the library. The page found is left in pagina for getPaginaMemoria.
        /// </summary>
        public byte BuscaPagina(byte[] template)
        {
            CodigoDeConfirmacao resultado = CodigoDeConfirmacao.ErroPadrao;
            ushort retentativas = 0;
            do
            {
                resultado = UploadTemplate(template, 1);
                retentativas++;
            }
            while (resultado != CodigoDeConfirmacao.Ok && retentativas < 3);

            if (resultado == CodigoDeConfirmacao.Ok)
            {
                resultado = VerificaSenha(0);
            }

            if (resultado == CodigoDeConfirmacao.Ok)
            {
                resultado = BuscarTemplate();
            }
            return (byte)resultado;
        }
        /// <summary>
        /// Loads a library page into buffer 1 and downloads it into myTemplate for getTemplate.
        /// </summary>
        public byte BuscaDigital(ushort paginaMemoria)
        {
            CodigoDeConfirmacao resultado = CodigoDeConfirmacao.ErroPadrao;
            resultado = CarregaDaMemoria(paginaMemoria, 0x01);
            if (resultado == CodigoDeConfirmacao.Ok)
            {
                resultado = DownloadTemplate();
            }
            return (byte)resultado;
        }
        public byte ApagaDigital(ushort paginaMemoria)
        {
            return (byte)DeletaTemplate(paginaMemoria);
        }
        public byte ApagaMemoria()
        {
            return (byte)DeletaBiblioteca();
        }
        public byte EscreveNoNotepad32(byte paginaNotePad, byte[] dado)
        {
            return (byte)EscreveNoNotepad(paginaNotePad, dado);
        }
        /// <summary>
        /// Copies reply bytes 1-32 into notepad32 only on Ok, so a failed read leaves the previous
        /// contents in place.
        /// </summary>
        public byte LeNotepad32(byte paginaNotePad)
        {
            CodigoDeConfirmacao resultado = LerNotepad(paginaNotePad);
            if (resultado == CodigoDeConfirmacao.Ok)
            {
                Buffer.BlockCopy(pacote.dado, 1, notepad32, 0, 32);
            }
            return (byte)resultado;
        }
    }
}
