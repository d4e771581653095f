/*
 * Models a contract's sales target against actual volume, with a per-month breakdown used to draw
 * charts and status messages. The whole-contract percentages and the comma-joined chart strings
 * are computed on each read from VolumeReal, VolumeMeta and the Meses list. Meses must therefore
 * be assigned before any of them is read. The nested P4PContratosMes computes per-month bar
 * segments from its volumes and NextTargetPos. List builds one sample contract with 36 generated
 * months. It fills both Meses and the shorter MesesShow window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace IframeMidetec.Models
{
    public class P4PContratos
    {
        public long ContractId { get; set; }
        public String ContractNumber { get; set; }
        public String ContractType { get; set; }
        public String ContractIDMidetec { get; set; }
        public String CodigoSAP { get; set; }
        public String NomeCliente { get; set; }
        public Decimal VolumeReal { get; set; }
        public Decimal VolumeMeta { get; set; }

        /// <summary>
        /// Actual as a percentage of target, rounded to two places. For example, 77 against 110
        /// gives 70.00. A VolumeMeta of zero makes the decimal division throw.
        /// </summary>
        public Decimal RealizadoPercent
        {
            get
            {
                return Math.Round(VolumeReal / VolumeMeta * 100, 2);
            }
        }

        /// <summary>
        /// Same ratio floored and capped at 100 for a progress bar. For example, 110 against 101 is
        /// 108.9, which floors to 108 and is capped to 100.
        /// </summary>
        public int RealizadoPercentGrafico
        {
            get
            {
                var result = Math.Floor(VolumeReal / VolumeMeta * 100);
                if (result > 100)
                {
                    result = 100;
                }

                return Convert.ToInt32(result);
            }
        }

        public List<P4PContratosMes> Meses { get; set; }
        public List<P4PContratosMes> MesesShow { get; set; }

        /// <summary>
        /// Joins the labels of months whose PrimeiroDia is not after the current UTC time, each in
        /// double quotes, giving text such as "A","B" for a JavaScript array. A null PrimeiroDia
        /// makes the comparison false, so that month is included.
        /// </summary>
        public String PrintLabels
        {
            get
            {
                var resp = "";
                if (Meses.Any())
                {
                    foreach (var item in Meses)
                    {
                        if (!(item.PrimeiroDia > DateTime.UtcNow))
                        {
                            if (resp != "")
                            {
                                resp += ",";
                            }
                            resp += "\"" + item.Mes + "\"";
                        }
                    }
                }
                return resp;
            }
        }

        /// <summary>
        /// Uses the same filter and order as PrintLabels, so the nth number here lines up with the
        /// nth label. Values are rounded to whole numbers before joining.
        /// </summary>
        public String PrintMetas
        {
            get
            {
                var resp = "";
                if (Meses.Any())
                {
                    foreach (var item in Meses)
                    {
                        if (!(item.PrimeiroDia > DateTime.UtcNow))
                        {
                            if (resp != "")
                            {
                                resp += ",";
                            }
                            resp += Math.Round(item.VolumeMeta).ToString();
                        }
                    }
                }
                return resp;
            }
        }

        /// <summary>
        /// Same filter and order as PrintLabels and PrintMetas, so the actual and target series
        /// line up point for point.
        /// </summary>
        public String PrintRealizado
        {
            get
            {
                var resp = "";
                if (Meses.Any())
                {
                    foreach (var item in Meses)
                    {
                        if (!(item.PrimeiroDia > DateTime.UtcNow))
                        {
                            if (resp != "")
                            {
                                resp += ",";
                            }
                            resp += Math.Round(item.VolumeReal).ToString();
                        }
                    }
                }
                return resp;
            }
        }


        /// <summary>
        /// Prorates the contract target by the share of months with TipoMes above zero, which List
        /// sets for current and finished months. For example, a target of 3600 over 36 months with
        /// 10 such months gives 1000.00. An empty Meses list makes the division throw.
        /// </summary>
        public Decimal TargetMeta
        {
            get
            {
                var mesesPrincipais = Meses.Where(x => x.TipoMes > 0).Count();
                return Math.Round(VolumeMeta / Meses.Count * mesesPrincipais, 2);
            }
        }

        /// <summary>
        /// TargetMeta as a percentage of the full target. For example, 1000 of 3600 gives 27.78.
        /// </summary>
        public Decimal TargetPercent
        {
            get
            {
                return Math.Round(TargetMeta / VolumeMeta * 100, 2);
            }
        }

        /// <summary>
        /// Floored and capped at 100 like RealizadoPercentGrafico, but based on the prorated
        /// target.
        /// </summary>
        public int TargetPercentGrafico
        {
            get
            {
                var result = Math.Floor(TargetMeta / VolumeMeta * 100);
                if (result > 100)
                {
                    result = 100;
                }

                return Convert.ToInt32(result);
            }
        }
        public String Status { get; set; }
        public DateTime InicioVigencia { get; set; }
        public DateTime FimVigencia { get; set; }

        public Decimal MetaTotalContrato { get; set; }
        public Decimal RealizadoTotalContrato { get; set; }
        public Decimal MetaMlbLm { get; set; }
        public Decimal MetaSemestral { get; set; }
        public Decimal MetaSemestralMlbLm { get; set; }
        public Decimal Antecipacao { get; set; }
        public Decimal AntecipacaoBonus { get; set; }
        public Decimal Meta1Semestre { get; set; }
        public Decimal Meta1SemestreMlbLm { get; set; }

        /// <summary>
        /// One month of a contract. The three Grafico/Blank properties split a bar into filled,
        /// over-target and empty segments around NextTargetPos.
        /// </summary>
        public class P4PContratosMes
        {
            public long ID { get; set; }
            public String Mes { get; set; }
            public DateTime? PrimeiroDia { get; set; }
            public Decimal VolumeReal { get; set; }
            public Decimal VolumeMeta { get; set; }

            /// <summary>
            /// Returns 0 instead of dividing when the month has no target.
            /// </summary>
            public Decimal RealizadoPercent
            {
                get
                {
                    if (VolumeMeta == 0)
                    {
                        return 0;
                    }
                    return Math.Round(VolumeReal / VolumeMeta * 100, 2);
                }
            }

            /// <summary>
            /// Filled segment: the floored percentage, capped at 100 and then at NextTargetPos when
            /// that is positive. For example, 77 against 110 is 70, capped to 60 when NextTargetPos
            /// is 60.
            /// </summary>
            public int RealizadoPercentGrafico
            {
                get
                {
                    if (VolumeMeta == 0)
                    {
                        return 0;
                    }

                    var result = Math.Floor(VolumeReal / VolumeMeta * 100);
                    if (result > 100)
                    {
                        result = 100;
                    }
                    if (NextTargetPos > 0 && result > NextTargetPos)
                    {
                        result = NextTargetPos;
                    }

                    return Convert.ToInt32(result);
                }
            }
            /// <summary>
            /// Part of the percentage beyond NextTargetPos. With 77 against 110 and NextTargetPos
            /// 60, this gives 70 − 60 = 10. It is 0 when there is no marker or the month is below
            /// it.
            /// </summary>
            public int RealizadoPercentGrafico2
            {
                get
                {
                    if (VolumeMeta == 0 || NextTargetPos == 0)
                    {
                        return 0;
                    }

                    var result = Math.Floor(VolumeReal / VolumeMeta * 100);
                    if (result > 100)
                    {
                        result = 100;
                    }

                    result = result - NextTargetPos;
                    if (result < 0)
                    {
                        result = 0;
                    }

                    return Convert.ToInt32(result);
                }
            }
            /// <summary>
            /// Empty gap from the actual percentage up to NextTargetPos. For example, 56 against
            /// 100 with NextTargetPos 60 gives 4. The three segments add up to the larger of the
            /// capped percentage and NextTargetPos.
            /// </summary>
            public int PercentGraficoBlank
            {
                get
                {
                    if (VolumeMeta == 0)
                    {
                        return 0;
                    }

                    var result = Math.Floor(VolumeReal / VolumeMeta * 100);
                    if (result > 100)
                    {
                        result = 100;
                    }

                    result = NextTargetPos - result;
                    if (result < 0)
                    {
                        result = 0;
                    }

                    return Convert.ToInt32(result);
                }
            }
            /// <summary>
            /// Strictly greater, so a month that exactly meets its target reports false.
            /// </summary>
            public Boolean Realizado
            {
                get
                {
                    return VolumeReal > VolumeMeta;
                }
            }

            public DateTime? LastUpdate { get; set; }

            public String Icone { get; set; }
            public String IconeCor { get; set; }
            public String MensagemDesafio { get; set; }
            public String ComentarioDesafio { get; set; }

            /// <summary>
            /// List sets 0 for a future month, 1 for the current month and 2 for a finished month.
            /// </summary>
            public int TipoMes { get; set; }
            /// <summary>
            /// Percent position of the scoring marker on the month bar. Zero means no marker, and
            /// the segment properties then treat the bar as having none.
            /// </summary>
            public int NextTargetPos { get; set; }
            public String NextTargetMessage { get; set; }
            public String NextTargetMessage2 { get; set; }

            public String Status { get; set; }
            public Decimal Meta { get; set; }
            public Decimal RRealizado { get; set; }
            public Decimal Target { get; set; }
            public Decimal PontosPorAtingimento { get; set; }
            public String StatusMetaMes { get; set; }
            public String TotalPontosDoMes { get; set; }
        }

        /// <summary>
        /// Generates 36 consecutive months starting one month after the base date, all drawn from a
        /// single Random instance. The first seven months are then overwritten with fixed figures.
        /// The result is one contract whose totals sum every month.
        /// </summary>
        public List<P4PContratos> List(string ContractId)
        {
            var r = new List<P4PContratos>();

            List<P4PContratosMes> Meses = new List<P4PContratosMes>();
            List<P4PContratosMes> MesesShow = new List<P4PContratosMes>();

            DateTime myDate = new DateTime(2019, 5, 1);
            Random rnd = new Random();
            for (int i = 1; i <= 36; i++)
            {
                var lastDay = myDate.AddMonths(i);
                string mensagemDesafio = "";
                string comentarioDesafio = "";
                string icone = "";
                string iconeCor = "";
                int tipoMes = 0;
                // The "y" format gives month and year, so this matches the calendar month that
                // contains the current UTC time regardless of the day.
                if (String.Format("{0:y}", myDate.AddMonths(i)) == String.Format("{0:y}", DateTime.UtcNow))
                {
                    mensagemDesafio = "Em andamento";
                    comentarioDesafio = "Você está " + rnd.Next(15, 120) + " pontos abaixo do target da meta";
                    icone = "fa fa-cogs";
                    iconeCor = "text-orange";
                    tipoMes = 1;

                }
                else if (myDate.AddMonths(i) < DateTime.UtcNow)
                {

                    mensagemDesafio = "Período Finalizado";
                    comentarioDesafio = i % 2 == 0 ? "Você finalizou" : "Falhou";
                    icone = i % 2 == 0 ? "fa fa-thumbs-up" : "fa fa-thumbs-down";
                    iconeCor = i % 2 == 0 ? "text-green" : "text-red";
                    tipoMes = 2;
                }
                else
                {
                    mensagemDesafio = "Mês futuro";
                    comentarioDesafio = "Mês não iniciado";
                    icone = "fa fa-calendar";
                    iconeCor = "";
                    tipoMes = 0;

                }

                // With 70 the first message is filled and the second stays empty, because only
                // values of 50 or below fill NextTargetMessage2.
                var nextTargetPos = 70;
                P4PContratosMes item;
                if (i <= 7)
                {
                    // Random.Next excludes its upper bound, so the target is 90 to 99 for even i
                    // and doubled for odd i. The actual is 90 to 119 for months not after now, and
                    // 0 otherwise.
                    item = new P4PContratosMes
                    {
                        ID = i,
                        Mes = String.Format("{0:MMM-yyyy}", myDate.AddMonths(i)),
                        PrimeiroDia = myDate.AddMonths(i),
                        VolumeMeta = rnd.Next(90, 100) * ((i % 2) + 1),
                        VolumeReal = myDate.AddMonths(i) <= DateTime.UtcNow ? rnd.Next(90, 120) : 0,

                        MensagemDesafio = mensagemDesafio,
                        ComentarioDesafio = comentarioDesafio,
                        Icone = icone,
                        IconeCor = iconeCor,
                        LastUpdate = DateTime.UtcNow,
                        TipoMes = tipoMes,
                        NextTargetPos = nextTargetPos,
                        NextTargetMessage = nextTargetPos > 50 ? "Você irá pontuar a partir desse ponto" : "",
                        NextTargetMessage2 = nextTargetPos <= 50 ? "Você irá pontuar a partir desse ponto" : ""
                    };
                    // Fixed figures replace the random ones. Cases 4 and 5 are forced to TipoMes 1
                    // whatever their date. Cases 3, 5 and 6 set NextTargetPos to 0, so their bars
                    // show no marker.
                    switch (i)
                    {
                        case 1:
                            item.VolumeMeta = 110;
                            item.VolumeReal = 77;
                            item.NextTargetPos = 60;
                            item.NextTargetMessage += " (66 Pacotes)";
                            item.ComentarioDesafio = "Você realizou a venda de " + item.VolumeReal + " pacotes e receberá 77 pontos - [1 ponto(s) por pacote] <br/> <b>IMPORTANTE:</b> Você não pode ficar 4 meses consecultivos sem cumprir sua meta de vendas! ";

                            break;
                        case 2:
                            item.VolumeMeta = 101;
                            item.VolumeReal = 110;
                            item.NextTargetPos = 60;
                            item.ComentarioDesafio = "Você realizou a venda de 110 pacotes e receberá 165 pontos - [1.5 ponto(s) por pacote].";
                            break;
                        case 3:
                            item.VolumeMeta = 115;
                            item.VolumeReal = 30;
                            item.NextTargetPos = 0;
                            item.ComentarioDesafio = "Você realizou a venda de 30 pacotes e receberá 30 pontos - [1 ponto(s) por pacote].";
                            break;
                        case 4:
                            item.VolumeMeta = 100;
                            item.VolumeReal = 56;
                            item.NextTargetPos = 60;
                            item.NextTargetMessage += " (60 Pacotes)";
                            item.MensagemDesafio = "Em andamento";
                            item.ComentarioDesafio = "Faltam comprar 44 pacotes para bater sua meta do mês <br/> <b>AVISO:</b> Atingindo sua meta (100 pacotes) você ganhará 100 pontos - [1 ponto(s) por pacote]";
                            item.Icone = "fa fa-cogs";
                            item.IconeCor = "text-orange";
                            item.TipoMes = 1;
                            break;
                        case 5:
                            item.VolumeMeta = 100;
                            item.VolumeReal = 56;
                            item.NextTargetPos = 0;
                            item.NextTargetMessage += " (60 Pacotes)";
                            item.MensagemDesafio = "Em andamento";
                            item.ComentarioDesafio = "Faltam comprar 44 pacotes para bater sua meta do mês <br/> <b>AVISO:</b> Atingindo sua meta (100 pacotes) você ganhará 100 pontos - [1 ponto(s) por pacote]";
                            item.Icone = "fa fa-cogs";
                            item.IconeCor = "text-orange";
                            item.TipoMes = 1;
                            break;
                        case 6:
                            item.VolumeMeta = 100;
                            item.VolumeReal = 0;
                            item.NextTargetPos = 0;
                            break;
                        case 7:
                            item.VolumeMeta = 100;
                            item.VolumeReal = 0;
                            item.NextTargetPos = 60;
                            item.NextTargetMessage += " (60 Pacotes)";
                            break;
                        default:
                            break;
                    }
                }
                else
                {
                    item = new P4PContratosMes
                    {
                        ID = i,
                        Mes = String.Format("{0:MMM-yyyy}", myDate.AddMonths(i)),
                        PrimeiroDia = myDate.AddMonths(i),
                        VolumeMeta = rnd.Next(90, 100) * ((i % 2) + 1),
                        VolumeReal = myDate.AddMonths(i) <= DateTime.UtcNow ? rnd.Next(90, 120) : 0,

                        MensagemDesafio = mensagemDesafio,
                        ComentarioDesafio = comentarioDesafio,
                        Icone = icone,
                        IconeCor = iconeCor,
                        LastUpdate = DateTime.UtcNow,
                        TipoMes = tipoMes,
                        NextTargetPos = nextTargetPos,
                        NextTargetMessage = nextTargetPos > 50 ? "Você irá pontuar a partir desse ponto" : "",
                        NextTargetMessage2 = nextTargetPos <= 50 ? "Você irá pontuar a partir desse ponto" : ""
                    };
                }
                // Volumes here are whole numbers, so converting the difference to int loses
                // nothing.
                var dif = Convert.ToInt32(item.VolumeReal - item.VolumeMeta);

                // The test is strictly positive, so a month exactly on target takes the
                // below-target branch. That branch produces a message of 0 packages below.
                if (dif > 0)
                {
                    if (String.IsNullOrEmpty(item.ComentarioDesafio))
                    {
                        item.ComentarioDesafio = "Você está " + dif + " pacotes acima da meta";
                    }

                    // Only finished months get their headline and icon replaced by the outcome.
                    // Current and future months keep what was set earlier.
                    if (item.TipoMes == 2)
                    {
                        item.MensagemDesafio = "Mês finalizado! Parabéns.";
                        item.Icone = "fa fa-thumbs-up";
                        item.IconeCor = "text-green";
                    }
                }
                else
                {
                    if (String.IsNullOrEmpty(item.ComentarioDesafio))
                    {
                        item.ComentarioDesafio = "Você está " + (dif * -1) + " pacotes abaixo da meta";
                    }

                    if (item.TipoMes == 2)
                    {
                        item.MensagemDesafio = "Mês finalizado! Infelizmente não foi dessa vez.";
                        item.Icone = "fa fa-thumbs-down";
                        item.IconeCor = "text-red";
                    }
                }

                Meses.Add(item);
            }

            // Keeps months whose first day falls strictly between four months ago and three months
            // ahead of now. Null dates are excluded.
            MesesShow = Meses.Where(x => x.PrimeiroDia > DateTime.UtcNow.AddMonths(-4) && x.PrimeiroDia < DateTime.UtcNow.AddMonths(3)).ToList();

            // Runs once. Both lists are shared by reference with the contract, and its totals
            // include future months, whose actual volume is 0.
            for (var i = 1; i <= 1; i++)
            {
                r.Add(
                   new P4PContratos()
                   {
                       ContractId = i,
                       ContractType = "P4P",
                       ContractNumber = (1030 + i).ToString(),
                       CodigoSAP = "996162",
                       NomeCliente = "CLIENTE EXEMPLO " + i.ToString(),

                       VolumeReal = Meses.Sum(x => x.VolumeReal),
                       VolumeMeta = Meses.Sum(x => x.VolumeMeta),

                       Meses = Meses,
                       MesesShow = MesesShow
                   }
                );
            }
            return r;
        }


    }
}
