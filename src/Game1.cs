/*
 * Runs a small XNA-style shooter in which a ship moves with W/A/S/D, turns toward the mouse, and
 * fires shots at enemies that enter from the right. Game1 holds all the state, and in Update it
 * switches between the Menu, Jogo and Pause values of Estado. Only Jogo advances the world,
 * calling spawn, aim, move, fire, advance-and-cull and collision in that order each frame. Tiro
 * and Inimigo each keep a position, a texture and its pixel colors, and rebuild their rectangle in
 * Atualizar. Draw reads those same fields to paint the menu, or the scrolled background with
 * shots, ship, enemies, crosshair and the pause overlay.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Generic;
using System.Linq;

namespace StarShooter
{
    /// <summary>
    /// This is the main type for your game
    /// </summary>
    public class Game1 : Game
    {
        GraphicsDeviceManager graphics;
        SpriteBatch spriteBatch;
        /// <summary>
        /// textura is the player ship, mira is the crosshair drawn at the mouse, and menu is the
        /// full menu screen.
        /// </summary>
        Texture2D textura, background, mira, menu;
        SpriteFont fonte;
        /// <summary>
        /// The ship's heading in radians from Atan2. It rotates the ship and is also the direction
        /// given to each new shot.
        /// </summary>
        float relacao;
        /// <summary>
        /// Counts frames spent in Jogo. It serves both as the horizontal source offset of the
        /// wrapped background and as the clock for enemy spawns.
        /// </summary>
        int XTela;
        /// <summary>
        /// Latches for the left mouse button, P and Alt+Enter, so that holding an input acts only
        /// once.
        /// </summary>
        bool atirou, BotaoP, BotaoEnter;
        /// <summary>
        /// posicao is the ship's center, because DesenharNave uses centro as the origin. diferenca
        /// is the mouse minus the ship, and centro is half the ship texture size.
        /// </summary>
        Vector2 posicao, diferenca, centro;
        /// <summary>
        /// Read only in Jogo, so while paused the crosshair stays where it was last read.
        /// </summary>
        MouseState mouse;
        Estado Atual;
        /// <summary>
        /// Both lists are changed during iteration, through copies made with GetRange.
        /// </summary>
        List<Tiro> tiros = new List<Tiro>();
        List<Inimigo> inimigos = new List<Inimigo>();

        public Game1()
        {
            graphics = new GraphicsDeviceManager(this);
            Content.RootDirectory = "Content";
        }

        /// <summary>
        /// Allows the game to perform any initialization it needs to before starting to run.
        /// This is where it can query for any required services and load any non-graphic
        /// related content.  Calling base.Initialize will enumerate through any components
        /// and initialize them as well.
        /// </summary>
        protected override void Initialize()
        {
            base.Initialize();
        }

        /// <summary>
        /// LoadContent will be called once per game and is the place to load
        /// all of your content.
        /// </summary>
        protected override void LoadContent()
        {
            // Create a new SpriteBatch, which can be used to draw textures.
            spriteBatch = new SpriteBatch(GraphicsDevice);
            BotaoP = false;
            textura = Content.Load<Texture2D>("nave 1");
            background = Content.Load<Texture2D>("background");
            mira = Content.Load<Texture2D>("mira");
            menu = Content.Load<Texture2D>("menu");
            fonte = Content.Load<SpriteFont>("fonte");
            // The ship starts at the center of the preferred back buffer size.
            posicao.X = graphics.PreferredBackBufferWidth / 2;
            posicao.Y = graphics.PreferredBackBufferHeight / 2;
            // Uses integer division, so a 65x41 texture gives an origin of (32, 20).
            centro = new Vector2(textura.Width / 2, textura.Height / 2);

            Atual = Estado.Menu;
        }

        /// <summary>
        /// Allows the game to run logic such as updating the world,
        /// checking for collisions, gathering input, and playing audio.
        /// </summary>
        /// <param name="gameTime">Provides a snapshot of timing values.</param>
        protected override void Update(GameTime gameTime)
        {
            // Escape exits from any state, including the menu and pause.
            if (Keyboard.GetState().IsKeyDown(Keys.Escape))
            {
                Exit();
            }
            // Only the right Alt key counts for the full-screen toggle.
            if (Keyboard.GetState().IsKeyDown(Keys.RightAlt))
            {
                if (Keyboard.GetState().IsKeyDown(Keys.Enter) && !BotaoEnter)
                {
                    graphics.ToggleFullScreen();
                }
            }
            // BotaoEnter latches the two keys, so holding Alt + Enter toggles full screen once.
            BotaoEnter = Keyboard.GetState().IsKeyDown(Keys.RightAlt) && Keyboard.GetState().IsKeyDown(Keys.Enter);
            this.Window.Title = "Star Shooter";
            if (Atual == Estado.Menu)
            {
                // F5 acts only in the menu, and nothing in Update sets Menu again.
                if (Keyboard.GetState().IsKeyDown(Keys.F5))
                {
                    Atual = Estado.Jogo;
                }
            }
            if (Atual != Estado.Menu)
            {
                // Flips between Jogo and Pause once per press, because BotaoP stays true until P
                // is released.
                if (Keyboard.GetState().IsKeyDown(Keys.P) && !BotaoP)
                {
                    BotaoP = true;
                    if (Atual == Estado.Pause)
                    {
                        Atual = Estado.Jogo;
                    }
                    else
                    {
                        Atual = Estado.Pause;
                    }
                }
                if (Keyboard.GetState().IsKeyUp(Keys.P) && BotaoP)
                {
                    BotaoP = false;
                }
            }
            // The order matters. NovoInimigo reads XTela after the increment. AtribuirAngulo runs
            // before Atirar, so a new shot uses this frame's angle. VerificarTela calls Atualizar,
            // which sets each ret before VerificarColisao reads it.
            if (Atual == Estado.Jogo)
            {
                XTela++;
                mouse = Mouse.GetState();
                NovoInimigo();
                AtribuirAngulo(mouse);
                MovimentarNave();
                Atirar(mouse);
                VerificarTela();
                VerificarColisao();
            }
            base.Update(gameTime);
        }


        /// <summary>
        /// This is called when the game should draw itself.
        /// </summary>
        /// <param name="gameTime">Provides a snapshot of timing values.</param>
        protected override void Draw(GameTime gameTime)
        {
            // The LinearWrap sampler lets the background source rectangle run past the texture
            // edge and repeat, which produces the endless scrolling.
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearWrap);
            GraphicsDevice.Clear(Color.Black);

            if (Atual == Estado.Menu)
            {
                spriteBatch.Draw(menu, Vector2.Zero, Color.White);
                spriteBatch.DrawString(fonte, "[F5] - Inicia o jogo", new Vector2(10, graphics.PreferredBackBufferHeight - 130), Color.White);
                spriteBatch.DrawString(fonte, "[W, A, S, D] - Movimenta a nave", new Vector2(10, graphics.PreferredBackBufferHeight - 110), Color.White);
                spriteBatch.DrawString(fonte, "[Esc] - Sai do jogo", new Vector2(10, graphics.PreferredBackBufferHeight - 90), Color.White);
                spriteBatch.DrawString(fonte, "[Alt + Enter] - FullScreen", new Vector2(10, graphics.PreferredBackBufferHeight - 70), Color.White);
                spriteBatch.DrawString(fonte, "[P] - Pausa o jogo", new Vector2(10, graphics.PreferredBackBufferHeight - 50), Color.White);
                spriteBatch.DrawString(fonte, "[Mouse] - Mira e Atira", new Vector2(10, graphics.PreferredBackBufferHeight - 30), Color.White);
            }
            else
            {
                // The source rectangle starts at XTela and is one screen wide, so the background
                // slides left one pixel per Jogo frame.
                spriteBatch.Draw(background, Vector2.Zero, new Rectangle(XTela, 0, graphics.PreferredBackBufferWidth, graphics.PreferredBackBufferHeight), Color.White);
                foreach (Tiro t in tiros)
                {
                    t.Desenhar(spriteBatch);
                }
                // The ship is drawn over the shots but under the enemies.
                DesenharNave(textura, posicao, relacao);
                foreach (Inimigo i in inimigos)
                {
                    i.Desenhar(spriteBatch);
                }
                // Offsets by half the crosshair size so that its center sits on the mouse point.
                spriteBatch.Draw(mira, new Vector2(mouse.X - mira.Width / 2, mouse.Y - mira.Height / 2), Color.White);
                if (Atual == Estado.Pause)
                {
                    // The pause image is stretched over the whole screen, on top of everything
                    // else. ContentManager caches loaded assets, so repeated loads return the same
                    // texture.
                    spriteBatch.Draw(Content.Load<Texture2D>("pause"), new Rectangle(0, 0, graphics.PreferredBackBufferWidth, graphics.PreferredBackBufferHeight), Color.White);
                }
            }
            spriteBatch.End();
            base.Draw(gameTime);
        }

        /// <summary>
        /// Moves 10 pixels per held key per frame. Opposite keys cancel each other, and diagonals
        /// move 10 on each axis. There is no screen bound.
        /// </summary>
        private void MovimentarNave()
        {
            if (Keyboard.GetState().IsKeyDown(Keys.A))
            {
                posicao.X -= 10;
            }
            if (Keyboard.GetState().IsKeyDown(Keys.D))
            {
                posicao.X += 10;
            }
            if (Keyboard.GetState().IsKeyDown(Keys.W))
            {
                posicao.Y -= 10;
            }
            if (Keyboard.GetState().IsKeyDown(Keys.S))
            {
                posicao.Y += 10;
            }
        }

        private void AtribuirAngulo(MouseState mouse)
        {
            // Computes the mouse minus the ship, written as a negated difference.
            diferenca.X = -(posicao.X - mouse.X);
            diferenca.Y = -(posicao.Y - mouse.Y);

            // Screen y grows downward, so a mouse straight below the ship gives +π/2. The draw
            // rotation and Tiro's Cos/Sin treat that angle the same way.
            relacao = (float)Math.Atan2(diferenca.Y, diferenca.X);
        }

        private void Atirar(MouseState mouse)
        {
            // Fires one shot per click; the button must be released before the next shot.
            if (mouse.LeftButton == ButtonState.Pressed && !atirou)
            {
                // The shot is passed the ship's center, and Tiro subtracts its own centro from it.
                tiros.Add(new Tiro(posicao, "tiro", Content, relacao));
                atirou = true;
            }
            if (mouse.LeftButton == ButtonState.Released && atirou)
            {
                atirou = false;
            }
        }

        private void DesenharNave(Texture2D t, Vector2 p, float r)
        {
            // With centro as the origin, p is both the pivot of the rotation and the drawn center.
            spriteBatch.Draw(t, p, null, Color.White, r, centro, 1.0f, SpriteEffects.None, 0);
        }

        /// <summary>
        /// Builds a circle from a top-left point, with a radius of half the width. For example, a
        /// 40-wide texture at (100, 50) gives center (120, 70) and radius 20.
        /// </summary>
        private BoundingSphere NovaEsfera(Vector2 p, Texture2D t)
        {
            BoundingSphere esfera = new BoundingSphere();
            esfera.Radius = t.Width / 2;
            esfera.Center = new Vector3(p.X + esfera.Radius, p.Y + esfera.Radius, 0f);
            return esfera;
        }

        private void VerificarTela()
        {
            // Atualizar moves each shot and rebuilds its ret before the bounds check. A shot is
            // dropped once its top-left corner leaves the screen.
            foreach (Tiro t in tiros.GetRange(0, tiros.Count))
            {
                t.Atualizar();
                if (t.posicao.X > graphics.PreferredBackBufferWidth || t.posicao.X < 0 || t.posicao.Y > graphics.PreferredBackBufferHeight || t.posicao.Y < 0)
                {
                    tiros.Remove(t);
                }
            }
            // Enemies spawn at x equal to the width, but Atualizar moves them 2 pixels left before
            // the strict check, so they are not culled on arrival.
            foreach (Inimigo i in inimigos.GetRange(0, inimigos.Count))
            {
                i.Atualizar();
                if (i.posicao.X > graphics.PreferredBackBufferWidth || i.posicao.X < 0 || i.posicao.Y > graphics.PreferredBackBufferHeight || i.posicao.Y < 0)
                {
                    inimigos.Remove(i);
                }
            }
        }

        /// <summary>
        /// A cheap sphere test comes first, then the per-pixel test on the rectangles. A hit
        /// removes both the shot and the enemy.
        /// </summary>
        private void VerificarColisao()
        {
            foreach (Tiro t in tiros.GetRange(0, tiros.Count))
            {
                foreach (Inimigo i in inimigos.GetRange(0, inimigos.Count))
                {
                    if (NovaEsfera(i.posicao, i.textura).Intersects(NovaEsfera(t.posicao, t.textura)))
                    {
                        if (colisaoPorPixel(i.ret, i.cores, t.ret, t.cores))
                        {
                            tiros.Remove(t);
                            inimigos.Remove(i);
                        }
                    }
                }
            }
        }

        private void NovoInimigo()
        {
            // True once every 100 Jogo frames, the first time when XTela reaches 100.
            if (XTela % 100 == 0)
            {
                // The enemy enters at the right edge, with y drawn from the range 0 up to 80
                // pixels short of the screen height.
                inimigos.Add(new Inimigo(new Vector2(graphics.PreferredBackBufferWidth, new Random().Next(0, graphics.PreferredBackBufferHeight - 80)), "nave 2", Content));
            }
        }

        /// <summary>
        /// Scans only the intersection of the two rectangles. If they don't overlap, top &gt;=
        /// bottom or left &gt;= right, so the loops never run and the method returns false.
        /// </summary>
        private bool colisaoPorPixel(Rectangle retanguloA, Color[] coresA, Rectangle retanguloB, Color[] coresB)
        {
            // Find the bounds of the rectangle intersection
            int top = Math.Max(retanguloA.Top, retanguloB.Top);
            int bottom = Math.Min(retanguloA.Bottom, retanguloB.Bottom);
            int left = Math.Max(retanguloA.Left, retanguloB.Left);
            int right = Math.Min(retanguloA.Right, retanguloB.Right);

            for (int y = top; y < bottom; y++)
            {
                for (int x = left; x < right; x++)
                {
                    // Turns screen coordinates into a row-major index into each color array. For
                    // example, x=105, y=52 in a rectangle at (100, 50) of width 20 gives 5 + 2*20
                    // = 45.
                    Color corA = coresA[(x - retanguloA.Left) + (y - retanguloA.Top) * retanguloA.Width];
                    Color corB = coresB[(x - retanguloB.Left) + (y - retanguloB.Top) * retanguloB.Width];

                    // A hit needs a pixel with nonzero alpha in both sprites at the same spot.
                    if (corA.A != 0 && corB.A != 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }

    /// <summary>
    /// A shot that flies in a straight line at the angle fixed when it is created.
    /// </summary>
    public class Tiro
    {
        public Vector2 posicao, velocidade, centro;
        public Texture2D textura;
        public float relacao;
        public Color[] cores;
        public Rectangle ret;

        public Tiro(Vector2 p, string t, ContentManager c, float r)
        {
            textura = c.Load<Texture2D>(t);
            centro = new Vector2(textura.Width / 2, textura.Height / 2);
            // The position is the top-left corner, as ret and NovaEsfera take it; Desenhar turns
            // the sprite about centro, so it draws at posicao + centro.
            posicao = p - centro;
            relacao = r;
            // A unit vector from the angle, which Atualizar scales to 20 pixels per frame. For
            // example, r = 0 gives (1, 0), so 20 pixels to the right.
            velocidade.X = (float)Math.Cos(r);
            velocidade.Y = (float)Math.Sin(r);
            // The pixel colors are copied once, for use in the per-pixel collision test.
            cores = new Color[textura.Width * textura.Height];
            textura.GetData<Color>(cores);
        }

        public void Atualizar()
        {
            posicao += Vector2.Multiply(velocidade, 20f);
            // The rectangle comes from the top-left corner and the unrotated texture size, which
            // matches how cores is indexed.
            ret = new Rectangle((int)posicao.X, (int)posicao.Y, textura.Width, textura.Height);
        }

        public void Desenhar(SpriteBatch sp)
        {
            sp.Draw(textura, posicao + centro, null, Color.White, relacao, centro, 1.0f, SpriteEffects.None, 0);
        }
    }

    /// <summary>
    /// An enemy that drifts left at a constant speed.
    /// </summary>
    public class Inimigo
    {

        public Vector2 posicao;
        public Texture2D textura;
        /// <summary>
        /// UnitX scaled by -2 in Atualizar gives 2 pixels leftward per frame.
        /// </summary>
        public Vector2 velocidade = Vector2.UnitX;
        public Color[] cores;
        public Rectangle ret;

        public Inimigo(Vector2 p, string t, ContentManager c)
        {
            posicao = p;
            textura = c.Load<Texture2D>(t);
            cores = new Color[textura.Width * textura.Height];
            textura.GetData<Color>(cores);
        }

        public void Atualizar()
        {
            posicao += Vector2.Multiply(velocidade, -2f);
            ret = new Rectangle((int)posicao.X, (int)posicao.Y, textura.Width, textura.Height);
        }

        public void Desenhar(SpriteBatch sp)
        {
            // Drawn tinted red, at its top-left position with no rotation.
            sp.Draw(textura, posicao, Color.Red);
        }
    }

    /// <summary>
    /// Menu holds until F5 is pressed, after which P toggles between Jogo and Pause.
    /// </summary>
    enum Estado
    {
        Menu,
        Jogo,
        Pause
    };
}
