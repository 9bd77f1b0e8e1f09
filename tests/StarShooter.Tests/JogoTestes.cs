/*
 * Tests the game by driving the real Game1 through reflection: a subclass loads its content and
 * runs one frame when built, then each step fills the keyboard's internal key list and calls
 * Update directly, reading Game1's private fields and calling its private methods by name. xUnit
 * builds a new JogoTestes, and so a new game, for each test and disposes it afterwards. The tests
 * cover the menu, starting play, moving, aiming, shooting, enemy spawning, hits, pause and
 * fullscreen, and one test runs the built program in its own process.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using Xunit;

namespace StarShooter.Tests
{
    /// <summary>
    /// The real Game1 in a window, with its content; frames run through its own Update.
    /// </summary>
    public class JogoTeste : Game1
    {
        // DesktopGL keeps the pressed keys here; SDL's key events fill it.
        public static List<Keys> Teclas => (List<Keys>)typeof(Keyboard).GetField("_keys", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        public JogoTeste()
        {
            // The key list is static and shared by every game in the process, so keys left by an
            // earlier test would otherwise reach this game's first frame.
            Teclas.Clear();
            // Initialize, LoadContent and one frame at the menu.
            RunOneFrame();
        }

        public void Quadro(params Keys[] teclas)
        {
            // Replacing the whole list means any key not passed counts as released in this frame,
            // which is how the tests let a held key go.
            Teclas.Clear();
            Teclas.AddRange(teclas);
            // A default GameTime has zero elapsed time, so the 10 px and 2 px steps the tests
            // expect come per call, not per second; Draw is not run.
            Update(new GameTime());
        }

        public T Campo<T>(string nome)
        {
            // The lookup is on typeof(Game1) because reflection on the subclass type does not
            // return a base class's private fields. A wrong name leaves GetField null and throws;
            // a wrong T fails the cast.
            return (T)typeof(Game1).GetField(nome, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this);
        }

        public void Chamar(string nome, params object[] argumentos)
        {
            // An exception thrown inside the called method reaches the test wrapped in
            // TargetInvocationException.
            typeof(Game1).GetMethod(nome, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(this, argumentos);
        }

        /// <summary>
        /// The state is compared by its text, such as "Menu", "Jogo" or "Pause".
        /// </summary>
        public string Estado => Campo<object>("Atual").ToString();
    }

    public class JogoTestes : IDisposable
    {
        /// <summary>
        /// Built once per test instance, so each test starts from a fresh game at the menu.
        /// </summary>
        readonly JogoTeste jogo = new JogoTeste();

        public void Dispose()
        {
            jogo.Dispose();
        }

        Vector2 Posicao => jogo.Campo<Vector2>("posicao");
        /// <summary>
        /// Returns the game's live list, so tests can clear it, add to it and see what the game
        /// removes.
        /// </summary>
        List<Tiro> Tiros => jogo.Campo<List<Tiro>>("tiros");
        List<Inimigo> Inimigos => jogo.Campo<List<Inimigo>>("inimigos");

        static MouseState EstadoDoMouse(int x, int y, ButtonState esquerdo)
        {
            // Only the position and left button vary; scroll is 0 and the other buttons are
            // released.
            return new MouseState(x, y, 0, esquerdo, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released);
        }

        [Fact]
        public void Inicio_AbreAJanelaNoMenuComOConteudo()
        {
            Assert.Equal("Star Shooter", jogo.Window.Title);
            Assert.Equal(800, jogo.GraphicsDevice.PresentationParameters.BackBufferWidth);
            Assert.Equal(480, jogo.GraphicsDevice.PresentationParameters.BackBufferHeight);
            Assert.Equal("Menu", jogo.Estado);
            Assert.NotNull(jogo.Campo<SpriteFont>("fonte"));
            Assert.NotNull(jogo.Campo<Texture2D>("menu"));
        }

        [Fact]
        public void Jogar_F5NoMenuIniciaComANaveNoCentroEOFundoRolando()
        {
            jogo.Quadro(Keys.Enter);
            // Enter alone does not start play; only F5 does.
            Assert.Equal("Menu", jogo.Estado);
            jogo.Quadro(Keys.F5);
            Assert.Equal("Jogo", jogo.Estado);
            Assert.Equal(new Vector2(400, 240), Posicao);
            jogo.RunOneFrame();
            // The background's source rectangle runs past its width from XTela on; only a wrapping sampler keeps it filled.
            Assert.Equal(TextureAddressMode.Wrap, jogo.GraphicsDevice.SamplerStates[0].AddressU);
        }

        [Fact]
        public void Mover_WASDMovemANave10Px()
        {
            jogo.Quadro(Keys.F5);
            var passos = new Dictionary<Keys, Vector2>
            {
                [Keys.W] = new Vector2(0, -10),
                [Keys.A] = new Vector2(-10, 0),
                [Keys.S] = new Vector2(0, 10),
                [Keys.D] = new Vector2(10, 0),
            };
            foreach (var (tecla, passo) in passos)
            {
                var antes = Posicao;
                jogo.Quadro(tecla);
                Assert.Equal(antes + passo, Posicao);
            }
        }

        [Fact]
        public void Mirar_ANaveViraParaOMouse()
        {
            jogo.Quadro(Keys.F5);
            Mouse.SetPosition(400, 100);
            jogo.Quadro();
            // The ship is at (400, 240), so the mouse is 140 px straight up; the angle of (0,
            // -140) is -π/2, checked to 3 decimals.
            Assert.Equal(-MathHelper.PiOver2, jogo.Campo<float>("relacao"), 3);
        }

        [Fact]
        public void Atirar_UmTiroPorCliqueNaDirecaoDaMiraAteSairDaTela()
        {
            jogo.Quadro(Keys.F5);
            // Aims toward (700, 640) without the click that goes through Mouse, so the result does
            // not depend on the real cursor.
            jogo.Chamar("AtribuirAngulo", EstadoDoMouse(700, 640, ButtonState.Released));
            jogo.Chamar("Atirar", EstadoDoMouse(700, 640, ButtonState.Pressed));
            // A second pressed state with no release in between fires nothing: shots come on the
            // press, not while the button is held.
            jogo.Chamar("Atirar", EstadoDoMouse(700, 640, ButtonState.Pressed));
            Assert.Single(Tiros);
            jogo.Chamar("Atirar", EstadoDoMouse(700, 640, ButtonState.Released));
            jogo.Chamar("Atirar", EstadoDoMouse(700, 640, ButtonState.Pressed));
            Assert.Equal(2, Tiros.Count);

            // The list holds the same object the game moves, so reading tiro after a frame shows
            // its new position.
            var tiro = Tiros[0];
            var antes = tiro.posicao;
            jogo.Quadro();
            // (300, 400) from the ship: 20 px along it is (12, 16).
            Assert.Equal(12f, tiro.posicao.X - antes.X, 3);
            Assert.Equal(16f, tiro.posicao.Y - antes.Y, 3);
            // With the first frame, the shot has run 16 frames at 16 px down each, 256 px, and is
            // out of the list by then.
            for (int i = 0; i < 15; i++)
            {
                jogo.Quadro();
            }
            Assert.Empty(Tiros);
        }

        [Fact]
        public void Inimigos_UmACada100QuadrosNaBordaDireitaAndando2PxAteSair()
        {
            jogo.Quadro(Keys.F5);
            // XTela counts frames of play, so this stops one frame short of the first spawn.
            while (jogo.Campo<int>("XTela") < 99)
            {
                jogo.Quadro();
            }
            Assert.Empty(Inimigos);
            jogo.Quadro();
            var inimigo = Assert.Single(Inimigos);
            Assert.Equal(798, inimigo.posicao.X);
            Assert.InRange(inimigo.posicao.Y, 0, 400);
            // 399 frames at 2 px take x from 798 to 0; the enemy is still kept there and is
            // removed once x goes below 0.
            for (int i = 0; i < 399; i++)
            {
                jogo.Quadro();
            }
            Assert.Equal(0, inimigo.posicao.X);
            Assert.Contains(inimigo, Inimigos);
            jogo.Quadro();
            Assert.DoesNotContain(inimigo, Inimigos);
        }

        [Fact]
        public void Acerto_SoQuandoAsEsferasEOsPixelsSeEncontram()
        {
            jogo.Quadro(Keys.F5);
            // After one frame the enemy's 64 px square starts at (398, 200); the 16 px shot moves 20 px right.
            int Restam(Vector2 tiro)
            {
                Tiros.Clear();
                Inimigos.Clear();
                Inimigos.Add(new Inimigo(new Vector2(400, 200), "nave 2", jogo.Content));
                Tiros.Add(new Tiro(tiro, "tiro", jogo.Content, 0));
                jogo.Quadro();
                return Tiros.Count + Inimigos.Count;
            }
            Assert.Equal(0, Restam(new Vector2(396, 218)));
            // Touching the right edge: the spheres meet, no pixel overlaps.
            Assert.Equal(2, Restam(new Vector2(450, 232)));
            // Over the top-right corner: the pixels overlap, the spheres do not meet.
            Assert.Equal(2, Restam(new Vector2(443, 201)));
        }

        [Fact]
        public void Pausa_PAlternaUmaVezPorToqueECongelaOJogo()
        {
            // P at the menu does nothing; pause applies only during play.
            jogo.Quadro(Keys.P);
            Assert.Equal("Menu", jogo.Estado);
            jogo.Quadro(Keys.F5);
            while (jogo.Campo<int>("XTela") < 100)
            {
                jogo.Quadro();
            }
            var inimigo = Assert.Single(Inimigos);
            var onde = inimigo.posicao;

            jogo.Quadro(Keys.P);
            Assert.Equal("Pause", jogo.Estado);
            for (int i = 0; i < 100; i++)
            {
                // P stays held all the while, so it does not toggle again, and W does not move the
                // ship while paused.
                jogo.Quadro(Keys.P, Keys.W);
            }
            // Draws one paused frame, which must leave the state at Pause.
            jogo.RunOneFrame();
            Assert.Equal("Pause", jogo.Estado);
            Assert.Equal(100, jogo.Campo<int>("XTela"));
            Assert.Equal(onde, inimigo.posicao);
            Assert.Single(Inimigos);
            Assert.Equal(new Vector2(400, 240), Posicao);

            // P has to be released first; the next press then resumes play.
            jogo.Quadro();
            jogo.Quadro(Keys.P);
            Assert.Equal("Jogo", jogo.Estado);
        }

        [Fact]
        public void TelaCheia_AltDireitoEEnterAlternam()
        {
            // Reads the game's own GraphicsDeviceManager, whose IsFullScreen records each toggle.
            var graphics = jogo.Campo<GraphicsDeviceManager>("graphics");
            // Enter alone does not toggle; Right Alt must be held with it.
            jogo.Quadro(Keys.Enter);
            Assert.False(graphics.IsFullScreen);
            jogo.Quadro(Keys.RightAlt, Keys.Enter);
            Assert.True(graphics.IsFullScreen);
            // Held over a second frame, the keys toggle no more until released.
            jogo.Quadro(Keys.RightAlt, Keys.Enter);
            Assert.True(graphics.IsFullScreen);
            jogo.Quadro();
            jogo.Quadro(Keys.RightAlt, Keys.Enter);
            Assert.False(graphics.IsFullScreen);
        }

        [Fact]
        public void Sair_EscFechaOJogo()
        {
            // Program.Main in its own process, as a player starts it; xdotool presses Esc in its window.
            using var programa = Process.Start(new ProcessStartInfo("dotnet", "StarShooter.dll") { WorkingDirectory = AppContext.BaseDirectory });
            try
            {
                // xdotool waits for a window of that process with the title, focuses it and
                // presses Escape for 0.2 s, which needs a running X display.
                using var teclado = Process.Start("xdotool", $"search --sync --all --pid {programa.Id} --name \"Star Shooter\" windowfocus --sync keydown Escape sleep 0.2 keyup Escape");
                teclado.WaitForExit(20000);
                // The test passes only if the program exits by itself within 10 s of the key.
                Assert.True(programa.WaitForExit(10000));
            }
            finally
            {
                // Killing a program that is still running keeps a failed run from leaving its
                // window open.
                if (!programa.HasExited)
                {
                    programa.Kill();
                }
            }
        }
    }
}
